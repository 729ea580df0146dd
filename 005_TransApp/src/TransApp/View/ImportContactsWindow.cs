/*
 * A window whose two buttons each copy a bundled Excel template to a file path the user picks in a
 * save dialog.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Styling;
using System;
using System.IO;
using TransApp.Controls;

namespace TransApp.View
{
    class ImportContactsWindow: Window
    {
        protected override void InitializeComponent()
        {
            this.Icon = "res://TransApp/Resources/head.png";
            this.Title = "文件导入";
            this.Width = 600;
            this.Height = 400;
            this.Background = null;
            LoadStyleFile("res://TransApp/View/ImportContactsWindow.css", true);
            LoadStyleFile("res://TransApp/Resources/buttons.css", true);
            LoadStyleFile("res://TransApp/Resources/icons.css", true);

            this.Children.Add(new WindowFrame(this,
                  new Panel()
                  {
                      Width = "100%",
                      Height = "100%",
                      Children = {
                          new Label(){Text= "请注意:向Excel电子表格的联系人发送消息。使用模板电子表格您必须在第一列提供联系人的唯一ID。最大限制是每张20000个联系人，请确保所有联系人都经过验证，消息仅发送给账户真实存在的联系人。",Width="100%",MarginTop=10,MarginLeft=10,MarginRight=10},
                          new TextBlock(){Text= "请选择联系人模板",Width="100%",MarginTop=80,TextAlignment= TextAlignment.Center},
                          new StackPanel()
                          {
                              Orientation= Orientation.Horizontal,
                              Children={
                                   new ElButton()
                                   {
                                       MarginLeft=10,
                                       Content= new Grid()
                                       {
                                          MarginTop = 0,
                                          MarginLeft = 1,
                                          ColumnDefinitions = {
                                              new ColumnDefinition(){ Width=30},
                                              new ColumnDefinition(){ Width="*"},
                                              },
                                          Children = {
                                              new Picture(){ Width=20,Height=20,Stretch=Stretch.UniformToFill, Source="res://TransApp/Resources/App/WhatsApp.png"},
                                              new TextBlock()
                                              {
                                                  Attacheds={ { Grid.ColumnIndexProperty,1} },
                                                  Text= "WhatsApp",
                                                  Foreground="#303133",
                                                  MarginLeft=12
                                              }
                                          }
                                       }
                                   }.SetCommand("Click",async delegate(CpfObject s,dynamic e)
                                  {
                     
                                             var saveDialog = new SaveFileDialog();
                                             saveDialog.Title="保存文件";
                                             saveDialog.InitialFileName="whatsapp.xlsx";
                                             saveDialog.Filters.Add(new FileDialogFilter
                                             {
                                                  Extensions = "xlsx",
                                                  Name = "Excel文件"
                                             });
                                             var path =await saveDialog.ShowAsync(this);
                                             
                                             Stream stream=await ResourceManager.GetStream("res://TransApp/Resources/Excel/whatsapp.xlsx");
                                             if(!string.IsNullOrEmpty(path))
                                             {
                                                  byte[] mybyte = new byte[stream.Length];
                                                  stream.Read(mybyte,0,(int)stream.Length);
                                                  System.IO.File.WriteAllBytes(path,mybyte);
                                             }
                                             stream.Close();
                                   }),
                                   new ElButton()
                                   {
                                       MarginLeft=10,
                                       Content= new Grid()
                                       {
                                          MarginTop = 0,
                                          MarginLeft = 1,
                                          ColumnDefinitions = {
                                              new ColumnDefinition(){ Width=30},
                                              new ColumnDefinition(){ Width="*"},
                                              },
                                          Children = {
                                              new Picture(){ Width=20,Height=20,Stretch=Stretch.UniformToFill, Source="res://TransApp/Resources/App/Telegram.png"},
                                              new TextBlock()
                                              {
                                                  Attacheds={ { Grid.ColumnIndexProperty,1} },
                                                  Text= "Telegram",
                                                  Foreground="#303133",
                                                  MarginLeft=12
                                              }
                                          }
                                       }
                                   }.SetCommand("Click",async delegate(CpfObject s,dynamic e)
                                  {
                                             var saveDialog = new SaveFileDialog();
                                             saveDialog.Title="保存文件";
                                             saveDialog.InitialFileName="telegramZV.xlsx";
                                             saveDialog.Filters.Add(new FileDialogFilter
                                             {
                                                  Extensions = "xlsx",
                                                  Name = "Excel文件"
                                             });
                                             var path =await saveDialog.ShowAsync(this);
                                             Stream stream=await ResourceManager.GetStream("res://TransApp/Resources/Excel/telegramZV.xlsx");
                                             if(!string.IsNullOrEmpty(path))
                                             {
                                                  byte[] mybyte = new byte[stream.Length];
                                                  stream.Read(mybyte,0,(int)stream.Length);
                                                  System.IO.File.WriteAllBytes(path,mybyte);
                                             }
                                             stream.Close();
                                   }),                                    
                              }
                          }
                      }
                  }
            ));
        }
    }
}
