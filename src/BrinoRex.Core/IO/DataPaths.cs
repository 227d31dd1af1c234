namespace BrinoRex.Core.IO;

/// <summary>
/// Where the application keeps its own data.
/// </summary>
public interface IAppDataPath
{
    string AppDataRoot { get; }
    string AppDatabase { get; }
}

/// <summary>
/// Where the application and each user keep their data.
/// </summary>
public interface IUserDataPath
{
    string AppDataRoot { get; }
    string GetUserHome(string userId);
}
