/*
 * Declares only a fixed base URL field and an empty constructor.
 */
namespace TransApp.Core.Service.impl
{
    public class PayService: IPayService
    {
        private string url = "http://www.pay-portal.example";
        public PayService()
        {

        }
    }
}
