/*
 * Shows purchasable products as cards in a three-column, two-row grid and opens a payment window
 * when one is bought. The control loads prices through its resolved ProductPayVM, then fills the
 * grid with one Border per product. Each buy button resolves a ProductPayVM for that product, asks
 * it for the payment URL, and passes it to a PayMethod window bound to its state.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp.Core.Models;
using TransApp.Core.Utils;
using TransApp.ViewModel;

namespace TransApp.View;

class ProductPay : Control
{
    /// <summary>
    /// Resolved once when the control is created; it supplies the product list and is the data and
    /// command context of the whole card area.
    /// </summary>
    ProductPayVM productPayVM=IocUtil.Instance.Resolve<ProductPayVM>();
    /// <summary>
    /// Init is awaited before any child is added, so productPricesModelVM is loaded when GetBorders
    /// reads it; only then is the grid named borderMain looked up to receive the cards.
    /// </summary>
    protected override async void InitializeComponent()
    {
        Width = "100%";
        Height = "100%";
        await productPayVM.Init();
        Children.Add(new Panel
        {
            DataContext = productPayVM,
            CommandContext = productPayVM,
            Width = "100%",
            Height = "100%",
            Attacheds =
                        {
                            { Grid.ColumnIndex, 1 },
                            { Grid.RowIndex, 1 }
                        },
            Children =
            {
                new Grid
                {
                    PresenterFor = this,
                    Name = "borderMain",
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(),
                        new ColumnDefinition(),
                        new ColumnDefinition()
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(),
                        new RowDefinition()
                    },
                    Height = "100%",
                    Width = "100%"
                }
            }
        });
        ((Panel)FindPresenterByName<Grid>("borderMain")).Children.Add(GetBorders());
    }
    protected override async void OnInitialized()
    {
        base.OnInitialized();
    }
    /// <summary>
    /// Lays products out in reading order: the running count picks the grid column and the fourth
    /// item starts the second row, so items 0-2 fill columns 0-2 of row 0 and items 3-5 fill
    /// columns 0-2 of row 1.
    /// </summary>
    private Collection<Border> GetBorders()
    {
        var views = new Collection<Border>();
        int row = 0;
        // A null product list yields no cards rather than an exception.
        foreach (var item in productPayVM.productPricesModelVM ?? new List<ProductPricesModelVM>())
        {
            if (row < 3)
            {
                views.Add(GetPanel(row, 0, item));
            }
            else
            {
                // For example, the fifth product has row = 4, so it is placed at column 1 of grid
                // row 1.
                views.Add(GetPanel(row - 3, 1, item));
            }
            row++;
        }
        return views;
    }
    /// <summary>
    /// a is the grid column and b the grid row attached to the returned Border; model supplies
    /// every text and the product handed to the buy button.
    /// </summary>
    private Border GetPanel(int a, int b, ProductPricesModelVM model)
    {
        return new Border
        {
            Attacheds =
                {
                    { Grid.ColumnIndex, a },
                    { Grid.RowIndex, b }
                },
            Child = new Panel
            {
                MaxWidth = "100%",
                MaxHeight = "100%",
                Children =
                {
                    //标题
                     new Panel
                     {
                        // The blue header takes the top 15% of the card, with only its top corners
                        // rounded.
                        Width="100%",
                        Height="15%",
                        CornerRadius=new CornerRadius(13,13,0,0),
                        MarginTop=0,
                        Background="#409EFF",
                        Children=
                        {
                            new TextBlock
                            {
                                Classes = "title",
                                Text = model.ProductName,
                                FontSize = 20,
                                TextAlignment = TextAlignment.Center,

                            }
                        }
                    },
                     //详情
                     new Panel
                     {
                         MarginTop="2%",
                         Children=
                         {
                             new TextBlock
                             {
                                // Detail lines are placed by fixed top margins 30 units apart,
                                // from 70 to 220, rather than stacked by a layout panel.
                                Classes = "title",
                                Text = model.Price,
                                FontSize = 16,
                                MarginTop=70,
                                TextAlignment = TextAlignment.Center,
                             },
                             new TextBlock
                             {
                                Classes = "title",
                                Text = model.UserType,
                                FontSize = 16,
                                MarginTop=100,
                                TextAlignment = TextAlignment.Center,
                             },
                             new TextBlock
                             {
                                Classes = "title",
                                Text = model.supports_subaccount,
                                FontSize = 16,
                                MarginTop=130,
                                TextAlignment = TextAlignment.Center,
                             },
                             new TextBlock
                             {
                                Classes = "title",
                                Text = model.CharacterCount,
                                FontSize = 16,
                                MarginTop=160,
                                TextAlignment = TextAlignment.Center,
                             },
                             new TextBlock
                             {
                                Classes = "title",
                                Text = model.time_limit,
                                FontSize = 16,
                                MarginTop=190,
                                TextAlignment = TextAlignment.Center,
                             },
                             new TextBlock
                             {
                                Classes = "title",
                                Text = model.description,
                                FontSize = 16,
                                MarginTop=220,
                                TextAlignment = TextAlignment.Center,
                             },
                         }
                     },
                     new Panel
                     {
                         MarginTop="80%",
                         CornerRadius=new CornerRadius(20,20,20,20),
                         Children=
                         {
                             new Button
                             {
                                Background="#409EFF",
                                Width="300",
                                Height="40",
                                Content = "购买",
                                 Cursor = "Hand",
                                FontSize=16,
                                Commands =
                                {
                                    {
                                        "Click", async(s, e) => {
                                            PayMethod payMethod=new PayMethod();
                                            //每次购买一个视图模型，支付结果只属于这一单
                                            var payVM=IocUtil.Instance.Resolve<ProductPayVM>();
                                            // SelectedValue is set first so that payUrl works on
                                            // this card's product.
                                            payVM.SelectedValue=model;
                                            payVM.payUrl();
                                            // PayMethod's two panels bind Visibility to PayUrl and
                                            // PaySuccess, so they read this view model once it is
                                            // the DataContext.
                                            payMethod.DataContext = payVM;
                                            payMethod.CommandContext = payVM;
                                            payMethod.Show();
                                        }
                                    }
                                }
                             },
                         }
                     }
            },
                Height = "100%",
                Width = "100%"
            },
            ShadowColor = "#00000033",
            ShadowBlur = 10,
            Classes = "widget",
            Height = "100%",
            Width = "100%"
        };
    }
}
