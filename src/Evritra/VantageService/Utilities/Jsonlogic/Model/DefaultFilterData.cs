/*
 * An empty implementation of IEvritraFilterDataProvidor with no members of its own.
 */
namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    public class DefaultFilterData : IEvritraFilterDataProvidor
    {
    }
}
