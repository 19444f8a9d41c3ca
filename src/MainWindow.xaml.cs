/*
 * A WPF window that turns a bank statement PDF into an .xlsx workbook saved next to the PDF. The
 * user picks the PDF by drag-and-drop or a file dialog, and chooses a bank and a statement type or
 * leaves both on auto-detect. Choosing a file sets selectedFile and clears lastOutputPath.
 * Convert_Click first checks the free-version allowance, then resolves an extractor off the UI
 * thread, asking the user for the statement type when detection fails for an explicitly chosen
 * bank. It writes the detected choices back into the combo boxes, extracts and exports in the
 * background, records the conversion and shows the Open button.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Diagnostics;

namespace Bank2Excel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Status brushes come in neutral, success and error sets of background, border and
        /// foreground; SetStatusMessage applies one whole set per message.
        /// </summary>
        private static readonly Brush NeutralStatusBackground = new SolidColorBrush(Color.FromRgb(248, 250, 252));
        private static readonly Brush NeutralStatusBorder = new SolidColorBrush(Color.FromRgb(203, 213, 225));
        private static readonly Brush NeutralStatusForeground = new SolidColorBrush(Color.FromRgb(30, 41, 59));
        private static readonly Brush SuccessStatusBackground = new SolidColorBrush(Color.FromRgb(236, 253, 245));
        private static readonly Brush SuccessStatusBorder = new SolidColorBrush(Color.FromRgb(167, 243, 208));
        private static readonly Brush SuccessStatusForeground = new SolidColorBrush(Color.FromRgb(6, 95, 70));
        private static readonly Brush ErrorStatusBackground = new SolidColorBrush(Color.FromRgb(254, 242, 242));
        private static readonly Brush ErrorStatusBorder = new SolidColorBrush(Color.FromRgb(252, 165, 165));
        private static readonly Brush ErrorStatusForeground = new SolidColorBrush(Color.FromRgb(153, 27, 27));
        /// <summary>
        /// The default drop-zone pair is restored by ResetDropZoneStyle, and the active pair is
        /// applied while a drag hovers over the window.
        /// </summary>
        private static readonly Brush DefaultDropZoneBackground = new SolidColorBrush(Color.FromRgb(239, 246, 255));
        private static readonly Brush DefaultDropZoneBorder = new SolidColorBrush(Color.FromRgb(147, 197, 253));
        private static readonly Brush ActiveDropZoneBackground = new SolidColorBrush(Color.FromRgb(219, 234, 254));
        private static readonly Brush ActiveDropZoneBorder = new SolidColorBrush(Color.FromRgb(56, 189, 248));

        /// <summary>
        /// Holds the workbook written by the last successful conversion; it is cleared on every new
        /// file selection so the Open button cannot open output from a previous PDF.
        /// </summary>
        private string lastOutputPath;
        /// <summary>
        /// The tracker is checked before each conversion and updated only after a conversion
        /// succeeds.
        /// </summary>
        private readonly FreeVersionUsageTracker freeVersionUsageTracker = new FreeVersionUsageTracker();

        /// <summary>
        /// Combo item pairing a display name with a BankType; DisplayMemberPath makes the combo
        /// show Name.
        /// </summary>
        public class BankOption
        {
            public BankType Type { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// Combo item pairing a display name with a StatementType, shown the same way as
        /// BankOption.
        /// </summary>
        public class StatementTypeOption
        {
            public StatementType Type { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// Empty until a PDF is chosen; the Convert button is enabled only while this is not blank.
        /// </summary>
        private string selectedFile = string.Empty;

        public MainWindow()
        {
            InitializeComponent();
            // The first entry of each list is the AutoDetect option, so setting SelectedIndex to 0
            // below starts the window in auto-detect mode.
            BankSelector.ItemsSource = new List<BankOption>
            {
                new BankOption { Name = "Auto Detectar", Type = BankType.AutoDetect },
                new BankOption { Name = "Banorte", Type = BankType.Banorte },
                new BankOption { Name = "BBVA", Type = BankType.Bbva },
                new BankOption { Name = "HSBC", Type = BankType.Hsbc },
                new BankOption { Name = "Santander", Type = BankType.Santander }
            };
            StatementTypeSelector.ItemsSource = new List<StatementTypeOption>
            {
                new StatementTypeOption { Name = "Auto Detectar", Type = StatementType.AutoDetect },
                new StatementTypeOption { Name = "Estado de cuenta", Type = StatementType.AccountStatement },
                new StatementTypeOption { Name = "Tarjeta de crédito", Type = StatementType.CreditCardStatement }
            };
            BankSelector.DisplayMemberPath = nameof(BankOption.Name);
            StatementTypeSelector.DisplayMemberPath = nameof(StatementTypeOption.Name);
            BankSelector.SelectedIndex = 0;
            StatementTypeSelector.SelectedIndex = 0;
            // With selectedFile still empty, RefreshConvertButtonState leaves Convert disabled
            // until a file is picked.
            ResetDropZoneStyle();
            RefreshFreeUsageText();
            RefreshConvertButtonState();
            SetStatusMessage("Selecciona un archivo PDF para comenzar.");
        }

        /// <summary>
        /// Only the first dropped file is checked, and its extension is lower-cased, so
        /// "Estado.PDF" gets the Copy effect; any other data shows the no-drop cursor.
        /// </summary>
        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0 && System.IO.Path.GetExtension(files[0]).ToLower() == ".pdf")
                    e.Effects = DragDropEffects.Copy;
                else
                    e.Effects = DragDropEffects.None;
            }
            else e.Effects = DragDropEffects.None;
            // Marks the event handled so the effect set here is the one the drag shows.
            e.Handled = true;
        }

        /// <summary>
        /// The extension test is repeated here because the Effects value set in DragEnter only
        /// changes the cursor. A drop that fails the test leaves the earlier selection unchanged,
        /// and only the first of several files is used.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            ResetDropZoneStyle();
            string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0 && System.IO.Path.GetExtension(files[0]).ToLower() == ".pdf")
            {
                selectedFile = files[0];
                SetStatusMessage($"Archivo seleccionado: {System.IO.Path.GetFileName(selectedFile)}");
                // Hides Open and forgets the previous output, because it belongs to the earlier
                // file.
                OpenButton.Visibility = Visibility.Collapsed;
                lastOutputPath = null;
                RefreshFreeUsageText();
                RefreshConvertButtonState();
            }
        }

        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "PDF files (*.pdf)|*.pdf";
            // ShowDialog returns a nullable bool, so only an explicit OK selects the file;
            // cancelling keeps the current state.
            if (dialog.ShowDialog() == true)
            {
                selectedFile = dialog.FileName;
                SetStatusMessage($"Archivo seleccionado: {System.IO.Path.GetFileName(selectedFile)}");
                    OpenButton.Visibility = Visibility.Collapsed;
                    lastOutputPath = null;
                RefreshFreeUsageText();
                RefreshConvertButtonState();
            }
        }

        /// <summary>
        /// This async void handler catches every failure from its awaited steps in the catch below,
        /// including the OperationCanceledException raised when the type prompt is cancelled.
        /// </summary>
        private async void Convert_Click(object sender, RoutedEventArgs e)
        {
            IBankStatementExtractor? extractor = null;
            if (string.IsNullOrEmpty(selectedFile))
            {
                SetStatusMessage("Selecciona un archivo primero.", isError: true);
                return;
            }

            // The allowance is checked for the selected path before any parsing, and a refusal
            // resets the progress UI and explains the limit in a message box.
            FreeVersionUsageStatus usageStatus = freeVersionUsageTracker.CheckAllowance(selectedFile);
            if (!usageStatus.IsAllowed)
            {
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Visibility = Visibility.Collapsed;
                OpenButton.Visibility = Visibility.Collapsed;
                SetStatusMessage("Limite diario alcanzado para la version gratuita.", isError: true);
                RefreshFreeUsageText();
                System.Windows.MessageBox.Show(
                    "La version gratuita permite convertir 2 PDFs nuevos por dia.\n\n" +
                    "Vuelve manana o usa la version profesional para conversiones ilimitadas.",
                    "Limite diario alcanzado",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                RefreshConvertButtonState();
                ProgressBar.Visibility = Visibility.Visible;
                ProgressBar.IsIndeterminate = true;
                SetStatusMessage("Detectando banco y tipo de estado...");
                OpenButton.Visibility = Visibility.Collapsed;

                // Yielding lets the dispatcher render the progress bar and status text before
                // detection starts.
                await Task.Yield();

                // Detection runs on the thread pool inside ResolveExtractorAsync, but the
                // continuation and any prompt come back to the UI thread.
                extractor = await ResolveExtractorAsync(selectedFile);
                ApplyDetectedSelection(extractor);

                SetStatusMessage("Procesando archivo...");
                await Task.Yield();

                // Extraction and Excel export run on the thread pool so the window stays
                // responsive; ProcessPdf touches no controls.
                string outputPath = await Task.Run(() =>
                    ProcessPdf(selectedFile, extractor));

                ProgressBar.IsIndeterminate = false;
                ProgressBar.Visibility = Visibility.Collapsed;

                // A conversion is recorded only after the export returns, so failed attempts never
                // use up the allowance; the returned status feeds the usage text directly.
                FreeVersionUsageStatus remainingStatus = freeVersionUsageTracker.RecordSuccessfulConversion(selectedFile);

                SetStatusMessage($"Convertido: {outputPath}", isSuccess: true);
                UsageText.Text = BuildFreeUsageMessage(remainingStatus);
                lastOutputPath = outputPath;
                OpenButton.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Nothing was recorded on failure, so the usage text is rebuilt from the tracker's
                // current status.
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Visibility = Visibility.Collapsed;
                SetStatusMessage($"Error: {ex.Message}", isError: true);
                RefreshFreeUsageText();
            }
        }

        /// <summary>
        /// A static wrapper around the factory that reads no controls, so it can run inside
        /// Task.Run.
        /// </summary>
        private static IBankStatementExtractor ResolveExtractor(string filePath, BankType selectedBankType, StatementType selectedStatementType)
        {
            return BankParserFactory.Create(selectedBankType, selectedStatementType, filePath);
        }

        private async Task<IBankStatementExtractor> ResolveExtractorAsync(string filePath)
        {
            // Combo selections are read here on the UI thread, before any Task.Run, since WPF
            // controls belong to their dispatcher thread; a missing selection throws with a
            // user-facing message.
            var selectedBank = BankSelector.SelectedItem as BankOption
                ?? throw new InvalidOperationException("Selecciona un banco válido.");
            var selectedStatementType = StatementTypeSelector.SelectedItem as StatementTypeOption
                ?? throw new InvalidOperationException("Selecciona un tipo de estado válido.");

            try
            {
                return await Task.Run(() =>
                    ResolveExtractor(filePath, selectedBank.Type, selectedStatementType.Type));
            }
            catch (StatementTypeDetectionRequiredException) when (
                selectedStatementType.Type == StatementType.AutoDetect &&
                selectedBank.Type != BankType.AutoDetect)
            {
                // The filter sends the prompt only when the bank was chosen explicitly and the
                // statement type was left on auto-detect; with the bank also on auto-detect the
                // exception reaches Convert_Click's catch.
                SetStatusMessage("Se requiere confirmar el tipo de estado...");

                var result = System.Windows.MessageBox.Show(
                    $"No se pudo detectar automáticamente si el PDF de {selectedBank.Name} es cuenta o tarjeta.\n\n" +
                    "Sí = Tarjeta de crédito\n" +
                    "No = Estado de cuenta",
                    "Selecciona el tipo de estado",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Question);

                if (result == System.Windows.MessageBoxResult.Cancel)
                    throw new OperationCanceledException("Conversión cancelada por el usuario.");

                // Yes maps to credit card and No to account statement, matching the prompt text;
                // Cancel has already aborted above.
                StatementType manualStatementType = result == System.Windows.MessageBoxResult.Yes
                    ? StatementType.CreditCardStatement
                    : StatementType.AccountStatement;

                // A second failure from this retry is not caught here and surfaces as an error
                // status.
                var extractor = await Task.Run(() =>
                    ResolveExtractor(filePath, selectedBank.Type, manualStatementType));

                SetStatusMessage("Tipo confirmado. Preparando procesamiento...");
                return extractor;
            }
        }

        /// <summary>
        /// Shows the resolved bank and type in the combo boxes; if no option matches, that combo
        /// keeps its current item. Because the selection persists, the next conversion uses these
        /// values instead of auto-detect unless the user changes them.
        /// </summary>
        private void ApplyDetectedSelection(IBankStatementExtractor extractor)
        {
            var selectedBank = BankSelector.Items.OfType<BankOption>()
                .FirstOrDefault(x => x.Type == extractor.BankType);
            if (selectedBank != null)
                BankSelector.SelectedItem = selectedBank;

            var selectedStatementType = StatementTypeSelector.Items.OfType<StatementTypeOption>()
                .FirstOrDefault(x => x.Type == extractor.StatementType);
            if (selectedStatementType != null)
                StatementTypeSelector.SelectedItem = selectedStatementType;
        }

        private string ProcessPdf(string filePath, IBankStatementExtractor extractor)
        {
            // Runs on a background thread, so any exception from extraction or export travels back
            // through the awaited Task.
            var accounts = extractor.Extract(filePath);
            // The output goes in the PDF's folder, named after the PDF with a local timestamp
            // appended directly: "marzo.pdf" becomes "marzo" + yyyy-MM-dd_HH-mm-ss + ".xlsx", so
            // repeated runs do not overwrite each other unless they fall in the same second.
            string outputPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(filePath),
                $"{System.IO.Path.GetFileNameWithoutExtension(filePath)}{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.xlsx");
            ExcelExporter.Export(accounts, outputPath);
            return outputPath;
        }

        /// <summary>
        /// Fires repeatedly while dragging and highlights the zone whatever the file type; Drop and
        /// DragLeave restore the default look.
        /// </summary>
        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            DropZone.Background = ActiveDropZoneBackground;
            DropZone.BorderBrush = ActiveDropZoneBorder;
        }

        private void Window_DragLeave(object sender, DragEventArgs e)
        {
            ResetDropZoneStyle();
        }

        private void RefreshFreeUsageText()
        {
            UsageText.Text = BuildFreeUsageMessage(freeVersionUsageTracker.GetStatus());
        }

        private string BuildFreeUsageMessage(FreeVersionUsageStatus status)
        {
            // When the limit is not enforced, the status values are ignored and a fixed message is
            // shown.
            if (!freeVersionUsageTracker.IsUsageLimitEnforced)
                return "Modo desarrollo: límite gratuito deshabilitado.";

            return $"Version gratuita: {status.RemainingCount} de {status.DailyLimit} PDFs nuevos disponibles hoy.";
        }

        private void RefreshConvertButtonState()
        {
            ConvertButton.IsEnabled = !string.IsNullOrWhiteSpace(selectedFile);
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(lastOutputPath))
                return;

            try
            {
                // UseShellExecute lets the operating system open the .xlsx with its associated
                // application; without it, starting a document path fails on .NET Core.
                Process.Start(new ProcessStartInfo
                {
                    FileName = lastOutputPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Launch failures are reported in a dialog instead of escaping the event handler.
                System.Windows.MessageBox.Show(
                    "No se pudo abrir el archivo:\n" + ex.Message,
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private void ResetDropZoneStyle()
        {
            DropZone.Background = DefaultDropZoneBackground;
            DropZone.BorderBrush = DefaultDropZoneBorder;
        }

        private void SetStatusMessage(string message, bool isError = false, bool isSuccess = false)
        {
            StatusText.Text = message;
            // Error takes precedence over success when both flags are true; with neither flag set
            // the neutral set is used.
            StatusContainer.Background = isError ? ErrorStatusBackground : isSuccess ? SuccessStatusBackground : NeutralStatusBackground;
            StatusContainer.BorderBrush = isError ? ErrorStatusBorder : isSuccess ? SuccessStatusBorder : NeutralStatusBorder;
            StatusText.Foreground = isError ? ErrorStatusForeground : isSuccess ? SuccessStatusForeground : NeutralStatusForeground;
        }
    }
}
