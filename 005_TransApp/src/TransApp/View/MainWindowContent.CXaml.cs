/*
 * Lays out a 36-pixel header row, holding whatever HeaderContent sets beside a close button, above
 * a content row filled by MainContent; the close button clears the content and collapses the whole
 * control.
 */
using System;
using System.Linq;
using CPF.Controls;
using CPF.Drawing;
using CPF.Platform;
using CPF;
using Controls = CPF.Controls;
using System.Collections.Concurrent;
using Window = CPF.Controls.Window;
using Microsoft.Extensions.DependencyInjection;

namespace TransApp.View
{
    public class MainWindowContent : CPF.Controls.Control
    {
        protected override void InitializeComponent()
        {
			headerControl.Width   = (CPF.FloatField)@"Auto";
			headerControl.Height   = (CPF.FloatField)@"100%";
			headerControl.Attacheds.Add(CPF.Controls.Grid.RowIndex ,0);
			headerControl.MarginLeft   = (CPF.FloatField)10;
			this.Background = @"#fff";
			contentControl.Width   = (CPF.FloatField)@"100%";
			contentControl.Height   = (CPF.FloatField)@"100%";
			contentControl.Attacheds.Add(CPF.Controls.Grid.RowIndex ,1);
            Children.Add(new CPF.Controls.Grid()
            {
				Height  = (CPF.FloatField)@"100%",
				Width  = (CPF.FloatField)@"100%",
				RowDefinitions  = {new CPF.Controls.RowDefinition(){Height  = (CPF.Controls.GridLength)@"36" },new CPF.Controls.RowDefinition(){Height  = (CPF.Controls.GridLength)@"*" }},
                Children = {new CPF.Controls.Panel()
                {
					MarginTop  = (CPF.FloatField)0,
					MarginLeft  = (CPF.FloatField)0,
					Width  = (CPF.FloatField)@"100%",
					Height  = (CPF.FloatField)36,
					BorderType  = CPF.Controls.BorderType.BorderThickness,
					BorderThickness  = new CPF.Thickness(0f,0f,0f,1f),
					BorderFill  = (CPF.ViewFill)@"#DCDFE6",
					Attacheds = {{CPF.Controls.Grid.RowIndex,0}},
                    Children = {headerControl, new TransApp.Controls.FaButton()
                    {
						IconPostion  = (TransApp.Controls.IconPostion)TransApp.Controls.IconPostion.Left,
						FontSize  = (System.Single)(float)16,
						Text  = (System.String)'\uf00d'.ToString(),
						Foreground  = (CPF.ViewFill)@"#303133",
						Width  = (CPF.FloatField)30,
						Height  = (CPF.FloatField)30,
						BorderFill  = (CPF.ViewFill)null,
						Background  = (CPF.ViewFill)null,
						MarginRight  = (CPF.FloatField)10,
						MarginLeft  = (CPF.FloatField)@"Auto",
						ToolTip  = (System.Object)@"关闭",
						IsAntiAlias  = (System.Boolean)true,
						Commands  = {{"Click",new Action<CPF.CpfObject, object>((s,e)=>{contentControl.Content= null; this.Visibility=Visibility.Collapsed;})} },
                    }},
                }, contentControl},
            });
            
        }
        
        public object HeaderContent 
		{
			set { headerControl.Content = value; }
		}
        public object MainContent 
		{
			set { contentControl.Content = value; }
		}

        private CPF.Controls.ContentControl headerControl = new CPF.Controls.ContentControl();
        private CPF.Controls.ContentControl contentControl = new CPF.Controls.ContentControl();
    }
}
