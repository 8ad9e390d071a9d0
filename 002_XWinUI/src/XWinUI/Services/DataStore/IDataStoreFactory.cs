namespace XWinUI.Services;

/// <summary>
/// Resolves data stores by location.
/// </summary>
public interface IDataStoreFactory
{
    IDataStore ForLocalFolder(string subfolder = null);

    IDataStore ForFolder(string absolutePath);
}
