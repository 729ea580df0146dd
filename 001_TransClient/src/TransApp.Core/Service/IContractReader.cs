
/*
 * Reads the file at a given path into a list of strings.
 */
namespace TransApp.Core.Service
{
    public interface IContractReader
    {
        List<string> WhatsAppReader(string path);
    }
}
