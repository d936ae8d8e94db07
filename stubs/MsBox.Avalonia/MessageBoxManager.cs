// Stand-in for the MessageBox.Avalonia package: only the members LinkSync calls. The package is
// served only for Avalonia 12, which cannot sit beside this program's Avalonia 11.
using Avalonia.Controls;
using Avalonia.Layout;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Enums;
using System.Threading.Tasks;

namespace MsBox.Avalonia.Enums
{
    public enum ButtonEnum { Ok }

    public enum Icon { None }

    public enum ButtonResult { Ok }
}

namespace MsBox.Avalonia.Base
{
    public interface IMsBox<T>
    {
        Task<T> ShowAsync();
    }
}

namespace MsBox.Avalonia
{
    public static class MessageBoxManager
    {
        public static IMsBox<ButtonResult> GetMessageBoxStandard(string title, string text, ButtonEnum buttons, Icon icon)
        {
            return new StandardMessageBox(title, text);
        }

        /// <summary>A window with the text and an OK button; ShowAsync completes when it closes.</summary>
        private sealed class StandardMessageBox(string title, string text) : IMsBox<ButtonResult>
        {
            public Task<ButtonResult> ShowAsync()
            {
                var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right };
                var window = new Window
                {
                    Title = title,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new StackPanel
                    {
                        Margin = new global::Avalonia.Thickness(16),
                        Spacing = 16,
                        Children = { new TextBlock { Text = text }, ok }
                    }
                };
                var closed = new TaskCompletionSource<ButtonResult>();
                ok.Click += (_, _) => window.Close();
                window.Closed += (_, _) => closed.TrySetResult(ButtonResult.Ok);
                window.Show();
                return closed.Task;
            }
        }
    }
}
