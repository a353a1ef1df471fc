// Replacement for MahApps.Metro's message dialog (see Controls.cs): a modal message over the
// window with the given title, text and button captions, answering which button was pressed.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        public string NegativeButtonText { get; set; } = "Cancel";
    }

    public static class DialogManager
    {
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message, MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            settings = settings ?? new MetroDialogSettings();
            Window dialog = new Window
            {
                Title = title,
                Owner = window,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(Button(settings.AffirmativeButtonText, dialog, true));
            if (style == MessageDialogStyle.AffirmativeAndNegative)
            {
                buttons.Children.Add(Button(settings.NegativeButtonText, dialog, false));
            }
            StackPanel body = new StackPanel { Margin = new Thickness(20), MaxWidth = 600 };
            body.Children.Add(new TextBlock { Text = title, FontSize = 20, Margin = new Thickness(0, 0, 0, 10) });
            body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20) });
            body.Children.Add(buttons);
            dialog.Content = body;
            // Unlike MahApps, which shows the message as an overlay inside the window and
            // completes the task when a button is pressed, this stub opens a separate modal
            // window, blocks the caller until it closes, and returns an already completed task.
            return Task.FromResult(dialog.ShowDialog() == true ? MessageDialogResult.Affirmative : MessageDialogResult.Negative);
        }

        private static Button Button(string caption, Window dialog, bool result)
        {
            Button button = new Button { Content = caption, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), IsDefault = result, IsCancel = !result };
            button.Click += (sender, e) => dialog.DialogResult = result;
            return button;
        }
    }
}
