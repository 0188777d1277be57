namespace Shared.Utility.Version
{
    /// <summary>
    /// Supplies the application version when the entry assembly's attributes should not be used.
    /// </summary>
    public interface IAppVersionFetcher
    {
        ApplicationVersion Version();
    }
}
