/*
 * Lets stored models expose their key as a string, which may be null.
 */
namespace TransApp.Core.NoSQL;

public interface IMayHaveID
{
    string GetID();
}
