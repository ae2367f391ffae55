using LanDocs.Common.Exchange.Script.Common;

namespace VALRETRA.Common.Helpers.Import.Exceptions
{
    /// <summary>
    /// Объект пакета не может быть загружен, так как не загружен объект, от которого он зависит
    /// </summary>
    public class MissedDependencyObjectException : Exception
    {
        public MissedDependencyObjectException(ExchangeObject dependency, ExchangeObject obj)
            : base($"Объект {obj} не может быть загружен: не загружен объект {dependency}, от которого он зависит")
        {
        }
    }
}
