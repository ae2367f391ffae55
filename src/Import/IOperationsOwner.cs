namespace VALRETRA.Common.Helpers.Import
{
    /// <summary>
    /// Объект, операции которого (в том числе операции подписания) регистрируются в Ландокс
    /// </summary>
    public interface IOperationsOwner
    {
        /// <summary>
        /// Идентификатор операции в Ландокс по её UID; 0, если операция не найдена
        /// </summary>
        long GetOperId(Guid operationUid);
    }
}
