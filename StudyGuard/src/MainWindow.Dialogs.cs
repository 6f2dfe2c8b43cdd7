/*
 * Builds the parent password dialog and adds choice lists and buttons to a form dialog's field
 * stack. The password dialog runs in one of three modes: entering the password, setting a new one
 * with a confirmation box, or changing it with an extra current-password box. It only checks the
 * shape of each entry and leaves comparison with a stored password to the caller through its two
 * read-only properties. The draft types gather pending settings edits so their change state can be
 * asked for at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace StudyGuard {
public sealed partial class MainWindow : Window {
    private sealed partial class FormDialog : Window {
        private readonly StackPanel main = new StackPanel();
        private StackPanel fields;
        /// <summary>
        /// Runs when OK is pressed; a non-null message is shown and keeps the dialog open.
        /// </summary>
        public Func<string> Validation;
        /// <summary>
        /// Builds the title, the field stack and the cancel/OK row. OK closes with a true result
        /// once Validation passes.
        /// </summary>
        public FormDialog(Window owner, string title, string subtitle){
            fields = main;
            Owner = owner; Title = title; Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brush(BackgroundColor); FontFamily = owner.FontFamily;
            StackPanel root = new StackPanel { Margin = new Thickness(30) }; Content = root;
            root.Children.Add(Text(title, 22, Ink, FontWeights.Bold, new Thickness(0, 0, 0, 9)));
            root.Children.Add(Text(subtitle, 12, Muted, FontWeights.Normal, new Thickness(0, 0, 0, 20)));
            root.Children.Add(main);
            TextBlock error = Text("", 11, "#B76A35", FontWeights.Normal, new Thickness(0, 0, 0, 12)); root.Children.Add(error);
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button cancel = ActionButton("取消", delegate { DialogResult = false; }, false); cancel.IsCancel = true; actions.Children.Add(cancel);
            Button ok = ActionButton("确定", delegate {
                string problem = Validation == null ? null : Validation();
                if (problem != null) { error.Text = problem; return; }
                DialogResult = true;
            }, true); ok.IsDefault = true; actions.Children.Add(ok); root.Children.Add(actions);
        }
        public TextBox AddText(string label, string value){
            fields.Children.Add(Text(label, 11, Muted, FontWeights.Normal, new Thickness(0, 0, 0, 7)));
            TextBox box = Input(value); box.Margin = new Thickness(0, 0, 0, 15); fields.Children.Add(box);
            return box;
        }
        public CheckBox AddCheck(string label, bool value){
            CheckBox box = new CheckBox { Content = label, IsChecked = value, FontSize = 13, Margin = new Thickness(0, 0, 0, 15) };
            fields.Children.Add(box);
            return box;
        }
        /// <summary>
        /// Fields added until EndAdvanced go into a collapsed group under the given header.
        /// </summary>
        public void BeginAdvanced(string label){
            StackPanel advanced = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            main.Children.Add(new Expander { Header = label, Content = advanced, Margin = new Thickness(0, 0, 0, 15) });
            fields = advanced;
        }
        public void EndAdvanced(){ fields = main; }
        /// <summary>
        /// A muted label goes above the combo box, which lists the values in the given order and
        /// preselects the entry at index; the box is returned so the caller can read the choice
        /// later.
        /// </summary>
        public ComboBox AddChoice(string label, string[] values, int index){
            fields.Children.Add(Text(label, 11, Muted, FontWeights.Normal, new Thickness(0, 0, 0, 7)));
            ComboBox box = new ComboBox { Height = 38, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 15) };
            foreach(string value in values) box.Items.Add(value);
            box.SelectedIndex = index;
            fields.Children.Add(box);
            return box;
        }
        public void AddButton(string label, Action callback){
            // The negative top margin pulls the button up toward the field added just before it.
            Button b = ActionButton(label, callback, false); b.Margin = new Thickness(0, -4, 0, 15); fields.Children.Add(b);
        }
    }
    private sealed class PasswordDialog : Window {
        private readonly PasswordBox password;
        private readonly PasswordBox confirmation;
        private readonly PasswordBox current;
        public string Password { get { return password.Password; } }
        public string CurrentPassword { get { return current.Password; } }
        /// <summary>
        /// With confirm set, the dialog asks for a new password twice; changing adds a
        /// current-password box above it.
        /// </summary>
        public PasswordDialog(Window owner, string title, bool confirm, bool changing){
            password=new PasswordBox(); confirmation=new PasswordBox(); current=new PasswordBox();
            Owner=owner; Title=title; Width=460; SizeToContent=SizeToContent.Height; ResizeMode=ResizeMode.NoResize;
            WindowStartupLocation=WindowStartupLocation.CenterOwner; Background=Brush(BackgroundColor); FontFamily=owner.FontFamily;
            StackPanel root=new StackPanel{Margin=new Thickness(30)}; Content=root;
            root.Children.Add(Text(title,24,Ink,FontWeights.Bold,new Thickness(0,0,0,11)));
            root.Children.Add(Text(confirm?"请设置至少 8 位密码，并妥善保管。此密码独立于 Windows 账户。":"请输入家长密码。孩子可直接使用学习入口，无需此密码。",12,Muted,FontWeights.Normal,new Thickness(0,0,0,22)));
            if(changing) AddPassword(root,"当前密码",current);
            AddPassword(root,confirm?"新密码":"家长密码",password);
            if(confirm) AddPassword(root,"再次输入新密码",confirmation);
            TextBlock error=Text("",11,"#B76A35",FontWeights.Normal,new Thickness(0,0,0,12)); root.Children.Add(error);
            StackPanel actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
            Button cancel=ActionButton("取消",delegate{DialogResult=false;},false); cancel.IsCancel=true; actions.Children.Add(cancel);
            Button ok=ActionButton(confirm?"确认保存":"验证",delegate{
                // Checks run in order, and each failure shows its message and returns, keeping the
                // dialog open: a new password of 7 characters is rejected, while verify mode only
                // needs one character.
                if(password.Password.Length<(confirm?8:1)){error.Text=confirm?"密码至少需要 8 位。":"请输入家长密码。";return;}
                if(confirm && password.Password!=confirmation.Password){error.Text="两次输入的密码不一致，请重试。";return;}
                if(changing && string.IsNullOrEmpty(current.Password)){error.Text="请输入当前密码。";return;}
                // Setting DialogResult closes the dialog; nothing here compares entries with any
                // stored password.
                DialogResult=true;
            },true); ok.IsDefault=true; actions.Children.Add(ok); root.Children.Add(actions);
            // Focus goes to the first box shown, which is the current password when changing.
            Loaded+=delegate{ (changing?current:password).Focus(); };
        }
        private static void AddPassword(Panel panel,string label,PasswordBox box){
            panel.Children.Add(Text(label,11,Muted,FontWeights.Normal,new Thickness(0,0,0,8)));
            box.Padding=new Thickness(11,9,11,9); box.FontSize=16; box.BorderBrush=Brush("#D9E2F0"); box.Margin=new Thickness(0,0,0,17); box.MaxLength=128; panel.Children.Add(box);
        }
    }
    private sealed class SimpleSettingsEdit { public Func<bool> HasChanges; public Action<GuardConfig> Apply; public Action Saved; public Action Refresh; public UIElement Body; public TextBlock Feedback; }
    private sealed class SimpleSettingsDraft {
        public StackPanel Root;
        public readonly List<SimpleSettingsEdit> Edits=new List<SimpleSettingsEdit>();
        public readonly List<Action> RefreshLabels=new List<Action>();
        public int ActiveSaves;
        /// <summary>
        /// True when any edit reports changes; an empty list gives false.
        /// </summary>
        public bool HasChanges{get{return Edits.Any(e=>e.HasChanges());}}
    }
}
}
