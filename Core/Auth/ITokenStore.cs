namespace CalbeRen.Core.Auth;

// Keeps the signed-in session between runs.
public interface ITokenStore
{
    string? Load();
    void Save(string data);
    void Clear();
}
