namespace Torritix.DordeTor.Client.DomainModel
{
    /// <summary>
    /// Arguments the service's executable is started with.
    /// </summary>
    public enum EProcessArgument
    {
        AutoUpgradeOperation
    }
}
