namespace ezsshShared.Services;

/// <summary>
/// Writes the tool's messages for the user.
/// </summary>
public interface IOutputService
{
    void WriteLine(string message);
    void WriteSuccess(string message);
    void WriteWarning(string message);
    void WriteError(string message);
}
