/*
 * Collects a seven-digit pairing code for one detected monitor through seven single-character
 * boxes built in code, then pairs that monitor through the API client. Pair first checks the code
 * is complete and that no other active display shares this monitor's stable id. It sends the
 * pairing request and polls for confirmation every few seconds. On success it updates the display
 * model, saves the pairing and raises PairedSuccessfully. The `_pollCts` field is shared between
 * Pair and Back, so Back can stop whichever attempt is running; it must be assigned before polling
 * starts because the poll loop reads it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using MidaLix.Models;
using MidaLix.Services;

namespace MidaLix.Views
{
    public partial class PairScreenView : UserControl
    {
        /// <summary>
        /// The monitor being paired; it receives the code, state and status once pairing is
        /// confirmed.
        /// </summary>
        private readonly DetectedDisplay _display;
        private readonly ApiClient _api;
        /// <summary>
        /// Holds the cancellation source of the current attempt, or null before the first Pair
        /// click.
        /// </summary>
        private CancellationTokenSource? _pollCts;
        /// <summary>
        /// Ordered boxes, one digit each; the index of a box equals its Tag and its position in the
        /// code.
        /// </summary>
        private readonly TextBox[] _digits = new TextBox[7];

        /// <summary>
        /// Together with MaxPolls this caps waiting at 100 × 3 = 300 seconds, not counting request
        /// time.
        /// </summary>
        private const int PollIntervalSeconds = 3;
        private const int MaxPolls = 100;

        /// <summary>Raised when the user asks to go back.</summary>
        public event EventHandler? BackRequested;
        /// <summary>
        /// Raised after confirmation has been saved and the success message has been shown for
        /// about a second.
        /// </summary>
        public event EventHandler? PairedSuccessfully;

        public PairScreenView(DetectedDisplay display, ApiClient api)
        {
            InitializeComponent();
            _display = display;
            _api = api;

            TargetLabel.Text = $"Pairing {display.DisplayLabel} · {display.PortLabel}";

            BuildDigitBoxes();

            // Focus is deferred to Loaded because the boxes cannot take focus before the control
            // is in the visual tree.
            Loaded += (_, _) => _digits[0].Focus();
        }

        private void BuildDigitBoxes()
        {
            for (int i = 0; i < 7; i++)
            {
                // Tag stores the index so the shared handlers can find the neighbouring boxes.
                var box = new TextBox
                {
                    Width = 44,
                    Height = 54,
                    Margin = new Thickness(5, 0, 5, 0),
                    MaxLength = 1,
                    FontSize = 20,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("CodeBox.Text"),
                    Background = (Brush)FindResource("CodeBox.Fill"),
                    BorderBrush = (Brush)FindResource("CodeBox.Border"),
                    BorderThickness = new Thickness(2.5),
                    TextAlignment = TextAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag = i
                };

                // WPF TextBox has no CornerRadius property, so apply 14px
                // rounded corners via a ControlTemplate wrapping the box in a Border.
                box.Template = RoundedTextBoxTemplate();

                box.PreviewTextInput += Digit_PreviewTextInput;
                box.TextChanged += Digit_TextChanged;
                box.PreviewKeyDown += Digit_PreviewKeyDown;
                // Paste bypasses PreviewTextInput, so it needs its own handler to keep non-digits
                // out.
                DataObject.AddPastingHandler(box, Digit_OnPaste);

                _digits[i] = box;
                DigitPanel.Children.Add(box);
            }
        }

        // Only accept a single digit character - letters and symbols are ignored.
        private void Digit_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled drops it, so a letter typed into an empty box leaves it
            // empty and focus does not move.
            e.Handled = !char.IsDigit(e.Text[0]);
        }

        // Pasting a full 7-digit code distributes it across all boxes.
        private void Digit_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text clipboard content is rejected outright.
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            var text = ((string)e.DataObject.GetData(DataFormats.Text)).Trim();
            // Only an exact seven-digit string is spread across the boxes. For example, " 1234567
            // " trims to seven digits and fills boxes 0–6, while "123" is ignored.
            if (text.Length == 7 && text.All(char.IsDigit))
            {
                for (int i = 0; i < 7; i++)
                    _digits[i].Text = text[i].ToString();
                _digits[6].Focus();
            }
            // The paste is always cancelled so the raw text never lands in a single box, including
            // after a successful distribution.
            e.CancelCommand();
        }

        private void Digit_TextChanged(object sender, TextChangedEventArgs e)
        {
            var box = (TextBox)sender;
            var index = (int)box.Tag;
            // Auto-advance to the next box once a digit is entered.
            if (box.Text.Length == 1 && index < 6)
                _digits[index + 1].Focus();
        }

        // Backspace on an empty box moves focus back to the previous box and clears it.
        private void Digit_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var box = (TextBox)sender;
            var index = (int)box.Tag;

            // For example, Backspace in an empty box 3 clears box 2 and focuses it. Handled stops
            // the default Backspace, and box 0 has no previous box.
            if (e.Key == System.Windows.Input.Key.Back && box.Text.Length == 0 && index > 0)
            {
                _digits[index - 1].Text = "";
                _digits[index - 1].Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// An empty box adds nothing, so any gap makes the result shorter than seven characters.
        /// </summary>
        private string GetEnteredCode() => string.Concat(_digits.Select(d => d.Text));

        /// <summary>
        /// True when the same stable id is reported by more than one connected monitor,
        /// meaning the screens cannot be told apart and pairing would be ambiguous.
        /// </summary>
        private bool SharesIdentityWithAnotherScreen()
        {
            try
            {
                // Runs a fresh detection instead of using cached data, so the check reflects the
                // monitors connected now.
                var all = new DisplayDetectionService().GetActiveDisplays();
                return all.Count(d =>
                    string.Equals(d.StableId, _display.StableId, StringComparison.Ordinal)) > 1;
            }
            catch
            {
                return false; // detection glitched - don't block pairing over it
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            _pollCts?.Cancel();
            BackRequested?.Invoke(this, EventArgs.Empty);
        }

        private async void PairButton_Click(object sender, RoutedEventArgs e)
        {
            var code = GetEnteredCode();
            if (code.Length != 7)
            {
                StatusText.Text = "Please enter all 7 digits";
                StatusText.Foreground = (Brush)FindResource("Status.Offline");
                return;
            }

            // If this monitor's id occurs twice among active displays, a saved pairing could not
            // be tied to one screen, so the request is never sent.
            if (SharesIdentityWithAnotherScreen())
            {
                StatusText.Text =
                    "Can't pair: this monitor reports the same hardware identity as another " +
                    "connected screen. Send the diagnostics file to support.";
                StatusText.Foreground = (Brush)FindResource("Status.Offline");
                return;
            }

            // Disabling the button prevents a second overlapping attempt. It is enabled again only
            // on failure or timeout.
            PairButton.IsEnabled = false;
            StatusText.Foreground = (Brush)FindResource("Body.Text");
            StatusText.Text = "Pairing device...";

            string deviceId = DeviceIdentity.GetOrCreateDeviceId();
            // A fresh source per attempt, made before the first request; Back cancels whichever
            // attempt is current through this field.
            var attempt = _pollCts = new CancellationTokenSource();

            var result = await _api.PairScreenAsync(code, deviceId, DeviceIdentity.GetDeviceInfoString());
            // Checks whether Back cancelled this attempt while the request was in flight, so a
            // stale result does not update the screen.
            if (attempt.IsCancellationRequested) return;
            if (!result.Success)
            {
                StatusText.Text = $"Pairing failed: {result.Message}";
                StatusText.Foreground = (Brush)FindResource("Status.Offline");
                PairButton.IsEnabled = true;
                return;
            }

            // The code is recorded on the display once the server has accepted the pairing
            // request, before confirmation arrives.
            _display.ScreenCode = code;
            StatusText.Text = "Pairing initiated. Waiting for confirmation...";

            // The task is discarded, so its outcome does not affect pairing.
            _ = _api.SendDeviceInfoAsync(code, deviceId); // best-effort, don't block

            await PollUntilPairedAsync(code);
        }

        private async Task PollUntilPairedAsync(string code)
        {
            // Reads the source created by PairButton_Click for this attempt; calling this method
            // before that assignment would fail.
            var token = _pollCts!.Token;

            for (int poll = 1; poll <= MaxPolls; poll++)
            {
                if (token.IsCancellationRequested) return;

                var check = await _api.CheckPairingAsync(code);
                if (check.Paired)
                {
                    _display.State = PairState.Paired;
                    _display.LiveStatus = check.Status;
                    // Persists the pairing by stable id, so the same monitor can be matched later.
                    PairedScreensStore.Save(_display.StableId, code, check.Status);

                    StatusText.Foreground = (Brush)FindResource("Status.Online");
                    StatusText.Text = "Device paired successfully!";
                    // The continuation completes whether or not the delay is cancelled, so
                    // PairedSuccessfully is raised even if Back is pressed during this second.
                    await Task.Delay(1000, token).ContinueWith(_ => { });
                    PairedSuccessfully?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // The label shows elapsed time as poll × 3, for example "(9s)" after the third
                // check.
                StatusText.Text = $"Waiting for pairing confirmation... ({poll * PollIntervalSeconds}s)";
                try { await Task.Delay(PollIntervalSeconds * 1000, token); }
                catch (TaskCanceledException) { return; }
            }

            // Reached after 100 unconfirmed checks; re-enabling the button allows a new attempt
            // with a new cancellation source.
            StatusText.Text = "Pairing timeout. Please try again.";
            StatusText.Foreground = (Brush)FindResource("Status.Offline");
            PairButton.IsEnabled = true;
        }

        private static ControlTemplate RoundedTextBoxTemplate()
        {
            // TemplateBinding keeps the brushes and thickness set on each box. PART_ContentHost is
            // the named part a TextBox template needs to host its editable text.
            var xaml =
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
                "                  xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\n" +
                "                  TargetType=\"TextBox\">\n" +
                "    <Border Background=\"{TemplateBinding Background}\"\n" +
                "            BorderBrush=\"{TemplateBinding BorderBrush}\"\n" +
                "            BorderThickness=\"{TemplateBinding BorderThickness}\"\n" +
                "            CornerRadius=\"14\">\n" +
                "        <ScrollViewer x:Name=\"PART_ContentHost\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Center\"/>\n" +
                "    </Border>\n" +
                "</ControlTemplate>";
            // Parses a new template for each box it is called for.
            return (ControlTemplate)XamlReader.Parse(xaml);
        }
    }
}
