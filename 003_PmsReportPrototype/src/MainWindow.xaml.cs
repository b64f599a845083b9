/*
 * WPF window that takes one export at a time through reading, detection, generation and saving.
 * LoadReportFile replaces _sheet and _handler and clears _result; Generate needs both and sets
 * _result; the save buttons need _result. The enabled state of the buttons follows those steps.
 * ShowReport rebuilds ReportPanel from a ReportResult using text blocks, metric cards, chart
 * images from ChartImageRenderer and read-only grids. Every button handler goes through Run, which
 * turns an exception into an error message box.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PmsReportPrototype.Engine;

namespace PmsReportPrototype;

/// <summary>
/// Opens an export, names the report detected for it, generates it, shows it and saves it as HTML
/// and PDF through the same engine calls as the silent run.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// _sheet and _handler are replaced together by LoadReportFile. _result is non-null only after
    /// Generate has run for them, and the save paths depend on that.
    /// </summary>
    private readonly ReportFileReader _reader = new();
    private readonly ReportEngine _engine = new();
    private ExcelSheet? _sheet;
    private IReportHandler? _handler;
    private ReportResult? _result;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Reads the file and detects its report, the given key first; generates at once when asked.
    /// </summary>
    public void LoadReportFile(string filePath, string? reportKey, bool autoGenerate)
    {
        _sheet = _reader.Read(filePath);
        _handler = _engine.Detect(_sheet, reportKey);
        // Clearing the result and disabling both save buttons here keeps a previous file's report
        // from being shown or saved while the new file is current.
        _result = null;
        ReportPanel.Children.Clear();
        SaveHtmlButton.IsEnabled = SavePdfButton.IsEnabled = false;
        // Generate can only be pressed when a handler was detected.
        GenerateButton.IsEnabled = _handler is not null;
        StatusText.Text = _handler is null
            ? Path.GetFileName(filePath) + ": no supported report type detected for this export file."
            : Path.GetFileName(filePath) + ": " + _handler.ReportName;
        // The Open button passes false, so that path waits for Generate. A caller passing true
        // gets the report at once.
        if (_handler is not null && autoGenerate)
        {
            Generate();
        }
    }

    private void Generate()
    {
        // With no sheet or no detected handler there is nothing to generate, so the call does
        // nothing.
        if (_sheet is null || _handler is null)
        {
            return;
        }

        // If the handler throws, _result and the buttons keep their previous state; callers reach
        // this through Run, which reports the message.
        _result = _handler.Generate(_sheet);
        ShowReport(_result);
        SaveHtmlButton.IsEnabled = SavePdfButton.IsEnabled = true;
    }

    private void ShowReport(ReportResult result)
    {
        // The panel is rebuilt from scratch for each result, so showing a new report never appends
        // to the old one.
        ReportPanel.Children.Clear();
        ReportPanel.Children.Add(new TextBlock { Text = ReportBranding.CompanyName, FontWeight = FontWeights.Bold, Foreground = Brushes.SteelBlue });
        ReportPanel.Children.Add(new TextBlock { Text = result.Title, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Brushes.SteelBlue });
        ReportPanel.Children.Add(new TextBlock { Text = result.PeriodText, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 10) });
        var metrics = new WrapPanel();
        foreach (var metric in result.Metrics)
        {
            // Cards have a fixed 190 px width, and the WrapPanel moves them onto new rows as space
            // runs out.
            var card = new StackPanel { Width = 190, Margin = new Thickness(0, 0, 8, 8), Background = Brushes.White };
            card.Children.Add(new TextBlock { Text = metric.Label, Foreground = Brushes.DimGray, Margin = new Thickness(8, 6, 8, 0) });
            card.Children.Add(new TextBlock { Text = metric.Value, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(8, 2, 8, 6) });
            metrics.Children.Add(card);
        }

        ReportPanel.Children.Add(metrics);
        foreach (var section in result.Sections)
        {
            ReportPanel.Children.Add(new TextBlock { Text = section.Title, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Brushes.SteelBlue, Margin = new Thickness(0, 12, 0, 4) });
            if (!string.IsNullOrWhiteSpace(section.Narrative))
            {
                ReportPanel.Children.Add(new TextBlock { Text = section.Narrative, TextWrapping = TextWrapping.Wrap });
            }

            foreach (var chart in section.Charts)
            {
                // Charts are rendered at a fixed 920 x 360 and are never shown wider than 920.
                ReportPanel.Children.Add(new Image { Source = ToImage(ChartImageRenderer.RenderPng(chart, 920, 360)), MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 6) });
            }

            if (section.Table is not null)
            {
                // MaxHeight 360 keeps a long table inside its own scrolling grid instead of
                // stretching the page.
                var grid = new DataGrid { ItemsSource = section.Table.DefaultView, IsReadOnly = true, MaxHeight = 360, AutoGenerateColumns = true };
                // A binding path reads "/", ".", "(" and "[" as path syntax, so a column such as
                // "Avg / Bill" binds through its column's descriptor, which takes any name.
                grid.AutoGeneratingColumn += static (_, e) =>
                {
                    // Only bound column types get the descriptor binding; other generated column
                    // types are left as they are.
                    if (e.Column is DataGridBoundColumn column)
                    {
                        column.Binding = new Binding { Path = new PropertyPath(e.PropertyDescriptor) };
                    }
                };
                ReportPanel.Children.Add(grid);
            }
        }
    }

    private static BitmapImage ToImage(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad makes the bitmap read the whole stream during EndInit, so the image no longer
        // needs the MemoryStream afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        return image;
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Report exports (*.csv;*.xlsx;*.xlsm)|*.csv;*.xlsx;*.xlsm" };
        if (dialog.ShowDialog(this) == true)
        {
            // Files opened here pass no report key and do not auto-generate, so the user picks
            // Generate after seeing the detected name.
            Run(() => LoadReportFile(dialog.FileName, null, false));
        }
    }

    private void GenerateButton_Click(object sender, RoutedEventArgs e) => Run(Generate);

    /// <summary>
    /// Save checks _result for null before this lambda can run, so the null-forgiving operator is
    /// never reached with null.
    /// </summary>
    private void SaveHtmlButton_Click(object sender, RoutedEventArgs e) =>
        Save("HTML page (*.html)|*.html", ".html", path => new HtmlReportService().Save(_result!, path));

    private void SavePdfButton_Click(object sender, RoutedEventArgs e) =>
        Save("PDF document (*.pdf)|*.pdf", ".pdf", path => new PdfReportService().Save(_result!, path));

    private void Save(string filter, string extension, Action<string> save)
    {
        if (_result is null)
        {
            return;
        }

        // The suggested file name is the report name plus the extension, for example "Inventory
        // Sale All Bill.pdf".
        var dialog = new SaveFileDialog { Filter = filter, DefaultExt = extension, FileName = _result.ReportName + extension };
        if (dialog.ShowDialog(this) == true)
        {
            // Only the write runs inside Run, so a cancelled dialog does nothing and a failed
            // write shows a message.
            Run(() => save(dialog.FileName));
        }
    }

    private void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // Only the exception message is shown, and the window stays open in whatever state the
            // failed step left.
            MessageBox.Show(this, exception.Message, "PMS Report Prototype", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
