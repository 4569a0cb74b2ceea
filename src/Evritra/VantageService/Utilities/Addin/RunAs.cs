namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// The account a component runs under (the runAs attribute of a rollout component).
    /// </summary>
    public enum RunAs
    {
        System,
        User
    }
}
