namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    /// <summary>
    /// The data a filter reads; its public properties are the filter's variables.
    /// </summary>
    public interface IEvritraFilterDataProvidor
    {
    }
}
