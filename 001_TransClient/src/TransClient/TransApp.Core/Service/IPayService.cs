/*
 * Interface with no members, registered in AppBuilder.Initialize.
 */
namespace TransApp.Core.Service
{
    public interface IPayService
    {

    }
}
