/*
 * A WPF window that prepares an update payload in the background when shown, then applies it after
 * a password is entered. On load it runs UpdaterProgram.PreparePayload on a worker thread and
 * enables the button only when a release comes back. The click handler passes that release, the
 * password and a progress reporter to UpdaterProgram.Apply. The applying flag is shared by the
 * click and closing handlers.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using StudyGuard.Updates;

namespace StudyGuard
{
    public sealed class UpdateApplyWindow : Window
    {
        readonly string work;
        readonly TextBlock status = new TextBlock();
        readonly PasswordBox password = new PasswordBox();
        readonly Button apply = new Button();
        /// <summary>
        /// Set only when the Loaded handler succeeds; if preparation throws it stays null, and the
        /// click handler returns without doing anything.
        /// </summary>
        SignedRelease release;
        bool applying;

        public UpdateApplyWindow(string work)
        {
            this.work=work;
            Title="安装更新 · 学习守护"; Width=560;Height=410;WindowStartupLocation=WindowStartupLocation.CenterScreen;
            FontFamily=new System.Windows.Media.FontFamily("Microsoft YaHei UI");
            Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245,248,254));
            var panel=new StackPanel{Margin=new Thickness(28)};
            panel.Children.Add(new TextBlock{Text="安全应用更新",FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,18)});
            status.Text="正在独立校验更新包…";status.TextWrapping=TextWrapping.Wrap;status.Margin=new Thickness(0,0,0,20);panel.Children.Add(status);
            panel.Children.Add(new TextBlock{Text="家长密码",Margin=new Thickness(0,0,0,8)});
            password.Height=35;password.MaxLength=128;password.Padding=new Thickness(8,4,8,4);panel.Children.Add(password);
            apply.Content="验证密码并更新";apply.Padding=new Thickness(20,10,20,10);apply.Margin=new Thickness(0,16,0,0);apply.IsEnabled=false;panel.Children.Add(apply);
            Content=panel;
            // On failure only the error message is shown and the button stays disabled, so a
            // rejected payload cannot be applied.
            Loaded+=async delegate{try{release=await Task.Run(()=>UpdaterProgram.PreparePayload(work));status.Text="签名、包哈希和应用版本校验通过。验证家长密码后，将备份当前版本、暂时关闭 APP 并完成更新。";apply.IsEnabled=true;}catch(Exception ex){status.Text="更新被拒绝："+ex.Message;}};
            apply.Click+=async delegate
            {
                if(applying || release==null) return;
                string secret=password.Password;password.Clear();
                if(string.IsNullOrEmpty(secret)){status.Text="请输入家长密码。";return;}
                applying=true;apply.IsEnabled=false;password.IsEnabled=false;
                try
                {
                    // Created on the UI thread, this Progress posts each report back to it, so
                    // Apply can update the status from the worker thread.
                    var report=new Progress<string>(text=>status.Text=text);
                    await Task.Run(()=>UpdaterProgram.Apply(work,release,secret,report));
                    apply.Content="更新完成";
                }
                catch(Exception ex){status.Text=ex.Message;apply.Content="请关闭后重新检查";}
                finally{secret=null;applying=false;}
            };
            // Closing is refused only while Apply is running.
            Closing+=delegate(object sender,System.ComponentModel.CancelEventArgs e){if(applying){e.Cancel=true;status.Text="正在处理更新或恢复，请等待完成后关闭。";}};
        }
    }
}
