namespace Evritra.VantageService.Utilities.Jsonlogic
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// JSON-logic truthiness of an evaluation result.
        /// </summary>
        public static bool IsTruthy(this object value)
        {
            return JsonLogic.Net.ObjectExtensions.IsTruthy(value);
        }
    }
}
