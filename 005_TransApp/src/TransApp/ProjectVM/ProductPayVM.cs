/*
 * Lists purchasable plans and starts a payment for the chosen one. Init loads prices into
 * productPricesModelVM, and the view sets SelectedValue. payUrl then subscribes to realtime
 * Postgres changes through the payments service and inserts a payment row with a fresh trade
 * number. When a change for that trade number reports status 1, PaySuccess becomes true and PayUrl
 * false.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using CPF;
using Supabase.Realtime;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using SignalCpf;
using TransApp.Core.Models;
using TransApp.Core.Utils;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;
using static Supabase.Realtime.PostgresChanges.PostgresChangesOptions;
using TransApp.Utils;

namespace TransApp.ViewModel
{
    public class ProductPayVM:CpfObject
    {
        private ICusTomerService cusTomerService;
        private IPayMentsService payMentsService;
        IProductPricesService productPricesService;

        public ProductPayVM(IPayMentsService payMentsService,ICusTomerService cusTomerService,IProductPricesService productPricesService)
        {
            this.payMentsService = payMentsService;
            this.cusTomerService = cusTomerService;
            this.productPricesService = productPricesService;
        }

        public ProductPayVM()
        {
        }

        public List<ProductPricesModelVM> productPricesModelVM
        {
            get => (List<ProductPricesModelVM>)GetValue();
            set => SetValue(value);
        }

        public ProductPricesModelVM SelectedValue
        {
            get => (ProductPricesModelVM)GetValue();
            set => SetValue(value);
        }

        /// <summary>
        /// PaySuccess starts false and PayUrl true; Init resets both to these values before each
        /// purchase.
        /// </summary>
        [PropertyMetadata(false)]
        public bool PaySuccess
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

        [PropertyMetadata(true)]
        public bool PayUrl
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }


        public async Task Init()
        {
            PaySuccess = false;
            PayUrl = true;
            var productPricesModels = await productPricesService.productPricesModels();
            // When the service returns null or an empty list, the previous productPricesModelVM is
            // kept.
            if (productPricesModels != null && productPricesModels.Count>0)
            {
                var list= new List<ProductPricesModelVM>();
                productPricesModels.ForEach(p =>
                {
                    ProductPricesModelVM productPricesModelVM = new ProductPricesModelVM()
                    {
                        Id = p.Id,
                        UserType = p.UserType,
                        ProductName = p.ProductName,
                        description = p.description,
                        character_count_num = p.character_count_num,
                        CharacterCount = p.CharacterCount,
                        Price = p.Price,
                        price_num = p.price_num,
                        time_limit = p.time_limit,
                        supports_subaccount = p.supports_subaccount
                    };
                    list.Add(productPricesModelVM);
                });
                productPricesModelVM = list;
            }
        }

        public async void payUrl()
        {
            // The handler below captures this trade number, so each call's handler reacts only to
            // its own payment row.
            string out_trade_no = IdGeneratorUtil.NextId().ToString();

            var postgres = new IRealtimeChannel.PostgresChangesHandler((sender, change) =>
            {
                var model = change.Model<PayMentsModel>();
                string trade_no = model.out_trade_no;
                int payment_status = model.payment_status;
                // Status 1 counts as paid; changes for other trade numbers or other statuses are
                // ignored.
                if (out_trade_no.Equals(trade_no) && payment_status == 1)
                {
                    PaySuccess = true;
                    PayUrl = false;
                }
            });

            // The listener is registered before the row is inserted, so a status change written
            // right after the insert is already observed.
            await payMentsService.updateLisent(postgres);
            var modelVM = SelectedValue;
            if (modelVM == null)
            {
                return;
            }
            // amount comes from price_num, and the payment method is fixed to wxPay.
            PayMentsModel payMentsModel = new PayMentsModel()
            {
                payment_method = "wxPay",
                amount = modelVM.price_num,
                product_id = modelVM.Id,
                product_name = modelVM.ProductName,
                out_trade_no = out_trade_no
            };

            await payMentsService.Insert(payMentsModel);
        }

        /// <summary>
        /// Builds a 4-digit random prefix (1000 to 9998, since Next excludes its upper bound)
        /// followed by a 17-digit millisecond timestamp, 21 characters in all.
        /// </summary>
        private static string GenerateOrderNumber()
        {
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");

            Random rand = new Random();
            int randomNumber = rand.Next(1000, 9999);
            return $"{randomNumber}{timestamp}";
        }

    }
}
