namespace VALRETRA.Common.Helpers.Import
{
    /// <summary>
    /// Объект, операции которого (в том числе операции подписания) регистрируются в Ландокс
    /// </summary>
    public interface IOperationsOwner
    {
    }
}
