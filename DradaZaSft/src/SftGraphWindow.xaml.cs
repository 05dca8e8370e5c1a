/*
 * Shows a device's raw sample capture as a chart, either as ADC counts per sample or as calibrated
 * g-force over time, and saves it as CSV or PNG. On load the window subscribes to six device
 * events, takes the floor from the current measurement and requests three calibration points. The
 * replies fill the calibration fields that CalculateGForce interpolates between. A raw measurement
 * triggers a sample download; when the samples arrive they are stored and the chart is redrawn,
 * and the radio buttons redraw from the same stored samples. Closing the window detaches the six
 * device handlers.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using DradaZa.DradaZaLib;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using DradaZa.Sft;
using static System.Net.Mime.MediaTypeNames;

namespace DradaZa.Sft
{
    /// <summary>
    ///     Interaction logic for SftGraphWindow.xaml
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class SftGraphWindow : Window
    {
        /// <summary>
        /// Null when the XAML holds no element of that name or its type is not a Chart; DrawGraph
        /// checks for this before drawing.
        /// </summary>
        private WinForms.DataVisualization.Charting.Chart? chart;
        /// <summary>
        /// Most recent download, kept so the chart can be redrawn in either mode and so the save
        /// buttons have data; null until the first download arrives.
        /// </summary>
        private ushort[]? lastRawSampleData;
        /// <summary>
        /// X spacing between consecutive samples in g-force mode: sample 40 is plotted at 40 *
        /// 0.024375 = 0.975.
        /// </summary>
        private static readonly float SAMPLE_TIME = 24.375f / 1000f;
        /// <summary>
        /// Series colour cycles through these on each redraw so that consecutive captures can be
        /// told apart.
        /// </summary>
        private System.Drawing.Color[] colours = { System.Drawing.Color.Blue, System.Drawing.Color.Green, System.Drawing.Color.Black };
        private int coloursIndex = 0;
        /// <summary>
        /// Reset on each raw measurement and read when the samples arrive to log how long the
        /// download took.
        /// </summary>
        private DateTime startTime = DateTime.Now;
        /// <summary>
        /// Its date forms the start of the suggested CSV and PNG file names.
        /// </summary>
        private DateTime measurementReceivedAt = DateTime.Now;
        private SftDevice sftDevice;
        /// <summary>
        /// Baseline count from the latest measurement; each sample's difference from it is what
        /// gets converted to g-force.
        /// </summary>
        private ushort floor;
        /// <summary>
        /// Each calibration pair holds a reference g and its raw count. They stay zero until the
        /// device replies, and CalculateGForce treats a zero raw count as a point not yet received.
        /// </summary>
        private float calibrationPointOneReference;
        private float calibrationPointOneRaw;
        private float calibrationPointTwoReference;
        private float calibrationPointTwoRaw;
        private float calibrationPointThreeReference;
        private float calibrationPointThreeRaw;

        public SftGraphWindow(SftDevice sftDevice)
        {
            this.sftDevice = sftDevice;
            InitializeComponent();
            chart = this.FindName("MyWinformChart") as WinForms.DataVisualization.Charting.Chart;

            // Window events are wired here. Device events are attached only at Loaded and detached
            // at Closed, so they are tied to the window's visible lifetime.
            SourceInitialized += SftGraphWindow_SourceInitialized;
            Loaded += SftGraphWindow_Loaded;
            Closed += SftGraphWindow_Closed;
        }

        private void SftGraphWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached before any request is sent, so the calibration replies
            // requested below reach OnResponseReceived.
            this.sftDevice.ConnectionStateChanged += this.SftDevice_OnConnectionStateChanged;
            this.sftDevice.ResponseReceived += this.SftDevice_OnResponseReceived;
            this.sftDevice.RawMeasurementReceived += this.SftDevice_RawMeasurementReceived;
            this.sftDevice.DisplayMeasurementReceived += this.SftDevice_DisplayMeasurementReceived;
            this.sftDevice.ErrorOccured += this.SftDevice_ErrorOccured;
            this.sftDevice.RawSampleDataReceived += this.SftDevice_RawSampleDataReceived;

            // Uses a measurement the device already holds so the floor is set before any new
            // capture arrives.
            var measurement = this.sftDevice.GetMeasurement();
            if (measurement != null)
            {
                this.SetMeasurement(measurement);
            }
            // Each read is answered through ResponseReceived, where the reference and raw values
            // are parsed into the matching fields.
            this.sftDevice.ReadCalibrationPointOne();
            this.sftDevice.ReadCalibrationPointTwo();
            this.sftDevice.ReadCalibrationPointThree();
        }

        /// <summary>
        /// A new measurement means a new capture is available. The samples are requested, the floor
        /// is taken from this measurement, and both timestamps are reset for the download log and
        /// the file name.
        /// </summary>
        private void SftDevice_RawMeasurementReceived(SftDevice.SftMeasurement measurement)
        {
            this.SetDownloading();
            this.sftDevice.ReadRawSampleData();
            this.SetMeasurement(measurement);
            this.SetDownloading();
            this.startTime = DateTime.Now;
            this.measurementReceivedAt = DateTime.Now;
        }

        private void SftDevice_DisplayMeasurementReceived(Measurement[] measurements)
        {
            // Controls are updated through the dispatcher because the labels are window controls
            // touched from a device event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A new reading clears any earlier warning shown in the message label.
                MessageLabel.Content = "";
                MessageLabel.Background = Brushes.Transparent;
                MessageLabel.Foreground = Brushes.Black;
                var val = "";
                // Joins each value with its unit, separated by spaces, so two readings (1.5, "g")
                // and (3, "ms") show as "1.5 g 3 ms".
                for (var i = 0; i < measurements.Length; i++)
                {
                    if (i != 0)
                    {
                        val += " ";
                    }
                    val += measurements[i].Value + " " + measurements[i].Unit;
                }
                this.LastReadingLabel.Content = val;
            }));
        }

        private void SftDevice_ErrorOccured(String error)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The message is matched by prefix against the known warning and error texts. Pink
                // marks below minimum, yellow above maximum and red an error level; anything else
                // is shown plain.
                if(string.Compare(error, 0, SftDevice.MESSAGE_WARNING_BELOW_MINIMUM_G_FORCE, 0, SftDevice.MESSAGE_WARNING_BELOW_MINIMUM_G_FORCE.Length) == 0)
                {
                    MessageLabel.Background = Brushes.Pink;
                    MessageLabel.Foreground = Brushes.Black;
                }
                else if (string.Compare(error, 0, SftDevice.MESSAGE_WARNING_ABOVE_MAXIMUM_G_FORCE, 0, SftDevice.MESSAGE_WARNING_ABOVE_MAXIMUM_G_FORCE.Length) == 0)
                {
                    MessageLabel.Background = Brushes.Yellow;
                    MessageLabel.Foreground = Brushes.Black;
                }
                else if (string.Compare(error, 0, SftDevice.MESSAGE_LEVEL_ERROR, 0, SftDevice.MESSAGE_LEVEL_ERROR.Length) == 0)
                {
                    MessageLabel.Background = Brushes.Red;
                    MessageLabel.Foreground = Brushes.White;
                }
                else
                {
                    MessageLabel.Background = Brushes.Transparent;
                    MessageLabel.Foreground = Brushes.Black;
                }

                // Only the second non-empty piece after splitting on colons is shown, so "W:too
                // low" displays "too low".
                var msg = error.Split(new String[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1];
                MessageLabel.Content = msg;
            }));
        }

        private void SftGraphWindow_Closed(object? sender, EventArgs e)
        {
            // Detaches the same six handlers attached in Loaded, so the device no longer calls
            // into a closed window.
            this.sftDevice.ConnectionStateChanged -= this.SftDevice_OnConnectionStateChanged;
            this.sftDevice.ResponseReceived -= this.SftDevice_OnResponseReceived;
            this.sftDevice.RawMeasurementReceived -= this.SftDevice_RawMeasurementReceived;
            this.sftDevice.DisplayMeasurementReceived -= this.SftDevice_DisplayMeasurementReceived;
            this.sftDevice.ErrorOccured -= this.SftDevice_ErrorOccured;
            this.sftDevice.RawSampleDataReceived -= this.SftDevice_RawSampleDataReceived;
        }

        private void FindWidestPeak()
        {
            // We are looking for when the G force exceeds 2G, and then drops back down below 2G. The
            // variables left and right will hold the start and end points of this range, so that we can
            // find the widest peak in the sample data.
            int i = 0;
            int left = 0;
            int right = 0;
            int current_left = 0;
            int current_right = 0;
            int find_peak_start = 0;

            for(i = 0; i < this.lastRawSampleData!.Length; i++)
            {
                var gvalue = (float)this.floor - (float)this.lastRawSampleData[i];
                switch(find_peak_start)
                {
                    case 0:
                        if(CalculateGForce(gvalue) > 2.0)
                        {
                            current_left = i;
                            find_peak_start++;
                        }
                        break;
                    case 1:
                        if(CalculateGForce(gvalue) < 2.0)
                        {
                            current_right = i;

                            // Found a wider peak
                            if((current_right - current_left) > (right - left))
                            {
                                left = current_left;
                                right = current_right;
                            }

                            find_peak_start = 0;
                        }

                        break;
                    default:
                        break;
                }
                
            }
        }

        private void SftDevice_RawSampleDataReceived(ushort[] adcValue)
        {
            // Measures the time from the raw measurement, which requested the samples, to their
            // arrival.
            Global.GetLog().WriteLine("Download took: " + DateTime.Now.Subtract(this.startTime).TotalSeconds.ToString());
            // Stored before dispatching so that DrawGraph and the save handlers read the new
            // capture.
            lastRawSampleData = adcValue;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Drawing and enabling the save buttons happen together, so saving is only offered
                // once there are points to save.
                this.DrawGraph();
                SaveCsvButton.IsEnabled = true;
                SaveGraphButton.IsEnabled = true;
                this.SetDownloadingComplete();
            }));
        }

        private void SftDevice_OnResponseReceived(SftDevice.Response eventType, string[] response)
        {
            // Any other response type is ignored here.
            switch (eventType)
            {
                // Replies carry the reference g in response[0] and the raw count in response[1].
                // The device writes a decimal point whatever the culture, so the invariant culture
                // reads it. A reply that is not a number throws.
                case SftDevice.Response.CalibrationPointOne:
                    this.calibrationPointOneReference = float.Parse(response[0], System.Globalization.CultureInfo.InvariantCulture);
                    this.calibrationPointOneRaw = float.Parse(response[1], System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case SftDevice.Response.CalibrationPointTwo:
                    this.calibrationPointTwoReference = float.Parse(response[0], System.Globalization.CultureInfo.InvariantCulture);
                    this.calibrationPointTwoRaw = float.Parse(response[1], System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case SftDevice.Response.CalibrationPointThree:
                    this.calibrationPointThreeReference = float.Parse(response[0], System.Globalization.CultureInfo.InvariantCulture);
                    this.calibrationPointThreeRaw = float.Parse(response[1], System.Globalization.CultureInfo.InvariantCulture);
                    break;
                default:
                    break;
            }
        }

        private void SftDevice_OnConnectionStateChanged(BluetoothDongle.ConnectionState connectionState)
        {
            // Requests the samples again after a connect, so the chart can be refilled once the
            // link is up.
            if (connectionState == BluetoothDongle.ConnectionState.Connected)
            {
                this.sftDevice.ReadRawSampleData();
            }
        }

        void SftGraphWindow_SourceInitialized(object? sender, EventArgs e)
        {
            // turn off the window border minimize button.
            SolrivioWindowUtil.DisableMinimizeButton(this);
        }

        /// <summary>
        /// Converts a floor-relative count to g piecewise: proportionally up to point one, then
        /// along the line from point one to point two, then from point two to point three. With
        /// point one (1.0 g, raw 100) and point two (5.0 g, raw 500), a count of 50 gives 50 * 0.01
        /// = 0.5 g and 300 gives 1 + 200 * 0.01 = 3.0 g. Until calibration arrives, all raw fields
        /// are zero and the count is returned unscaled.
        /// </summary>
        private float CalculateGForce(float gValue)
        {
            /* Do linear interpolation. */
            if(this.calibrationPointOneRaw != 0f)
            {
                // When point two is missing, the point-one ratio is applied to every value,
                // including values above point one.
                if((gValue <= this.calibrationPointOneRaw) || (this.calibrationPointTwoRaw == 0f))
                {
                    float gForcePerAdcCount = this.calibrationPointOneReference / this.calibrationPointOneRaw;
                    gValue *= gForcePerAdcCount;

                    return gValue;
                }
            }

            if (this.calibrationPointTwoRaw != 0f)
            {
                // When point three is missing, values above point two continue along the
                // point-one-to-point-two line: 600 gives 1 + 500 * 0.01 = 6.0 g.
                if ((gValue <= this.calibrationPointTwoRaw) || (this.calibrationPointThreeRaw == 0f))
                {
                    var diff = gValue - this.calibrationPointOneRaw;
                    var scale = (this.calibrationPointTwoReference - this.calibrationPointOneReference) / (this.calibrationPointTwoRaw - this.calibrationPointOneRaw);
                    gValue = this.calibrationPointOneReference + diff * scale;

                    return gValue;
                }
            }

            if (this.calibrationPointThreeRaw != 0f)
            {
                if (gValue <= this.calibrationPointThreeRaw)
                {
                    var diff = gValue - this.calibrationPointTwoRaw;
                    var scale = (this.calibrationPointThreeReference - this.calibrationPointTwoReference) / (this.calibrationPointThreeRaw - this.calibrationPointTwoRaw);
                    gValue = this.calibrationPointTwoReference + diff * scale;

                    return gValue;
                }
            }

            return gValue;
        }

        private void DrawGraph()
        {
            if(this.chart != null && (this.lastRawSampleData != null))
            {
                // Each redraw takes the next colour and wraps to the first after the last, so the
                // sequence is blue, green, black, blue.
                this.chart.Series["series"].Color = this.colours[this.coloursIndex];
                this.coloursIndex++;
                if(this.coloursIndex >= this.colours.Length)
                {
                    this.coloursIndex = 0;
                }

                // Old points are cleared so a redraw replaces the capture rather than appending to
                // it.
                this.chart.Series["series"].Points.Clear();

                for (var i = 0; i < this.lastRawSampleData.Length; i++)
                {
                    if (this.GForceRadioButton.IsChecked == true)
                    {
                        // The ushort subtraction yields an int, so a sample above the floor gives
                        // a negative count rather than wrapping around.
                        var tDiff = this.floor - this.lastRawSampleData[i];
                        var data = this.CalculateGForce(tDiff);
                        this.chart.Series["series"].Points.AddXY(i * (double)SAMPLE_TIME, data);
                    }
                    else
                    {
                        this.chart.Series["series"].Points.AddXY((float)i, this.lastRawSampleData[i]);
                    }
                }

                if (this.GForceRadioButton.IsChecked == false)
                {
                    this.chart.Series["series"].ToolTip = "#SERIESNAME : X=#VALX, Y=#VALY";
                    // 65535 is the largest ushort, so the full ADC range fits; g-force mode caps
                    // the axis at 100 instead.
                    this.chart.ChartAreas[0].AxisY.Maximum = 65535;
                    this.chart.ChartAreas[0].AxisX.LabelStyle.Format = "";
                    this.chart.ChartAreas[0].AxisX.Minimum = 0;
                }
                else
                {
                    this.chart.Series["series"].ToolTip = "#SERIESNAME : X=#VALX{F6}, Y=#VALY{F1}";
                    this.chart.ChartAreas[0].AxisY.Maximum = 100;
                    this.chart.ChartAreas[0].AxisX.LabelStyle.Format = "";
                    this.chart.ChartAreas[0].AxisX.Minimum = 0;
                }

                // Rescales the axes after the points and limits have changed.
                this.chart.ChartAreas[0].RecalculateAxesScale();
            }
        }

        private void SaveCsvButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.lastRawSampleData != null)
                {
                    var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                    saveFileDialog.FileName = this.GenerateFileName() + ".csv";
                    saveFileDialog.Filter = "csv|*.csv";
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        using StreamWriter sw = new StreamWriter(File.Create(saveFileDialog.FileName));

                        if(this.GForceRadioButton.IsChecked == true)
                        {
                            sw.Write("ms, g-force\n");
                        }
                        else
                        {
                            sw.Write("sample, ADC Count\n");
                        }
                        // Rows come from the chart's current points rather than from the raw
                        // samples, so the file matches the mode that is drawn. The header and
                        // formatting use the same radio-button check.
                        foreach (var datapoint in this.chart!.Series["series"].Points)
                        {
                            if (this.GForceRadioButton.IsChecked == true)
                            {
                                // The invariant culture keeps a decimal point in the numbers so
                                // commas only separate the columns; g-force rows use six decimals
                                // for time and one decimal for g, matching the chart's tooltip.
                                sw.Write(datapoint.XValue.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                sw.Write(datapoint.XValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            }
                            sw.Write(",");
                            if (this.GForceRadioButton.IsChecked == true)
                            {
                                sw.Write(datapoint.YValues[0].ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                sw.Write(datapoint.YValues[0].ToString(System.Globalization.CultureInfo.InvariantCulture));
                            }
                            sw.Write("\n");
                        }
                        sw.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while writing the file are reported in a message box owned by this
                // window.
                SolrivioMessageBox.Show(new SolrivioWindowWrapper(new System.Windows.Interop.WindowInteropHelper(this).Handle), ex.Message);
            }
        }

        private void SetDownloading()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Indeterminate mode shows activity while the length of the download is unknown.
                downloadingProgressBar.IsIndeterminate = true;
            }));
        }

        /// <summary>
        /// Called from inside the dispatcher callback that draws the new capture, so it sets the
        /// bar directly.
        /// </summary>
        private void SetDownloadingComplete()
        {
            this.downloadingProgressBar.Value = 100;
            this.downloadingProgressBar.IsIndeterminate = false;
        }

        private void SetMeasurement(SftDevice.SftMeasurement measurement)
        {
            // A floor that is not a whole number in ushort range throws.
            this.floor = ushort.Parse(measurement.Floor);
        }

        private string GenerateFileName()
        {
            // The name is built as the date in yyyy-MM-dd format, then "_<GForce>g_<PeakWidth>ms"
            // when the device holds a measurement, then the error text after its first colon when
            // there is one. For example, a date followed by "_12g_3ms".
            String fileName = "";

            fileName += this.measurementReceivedAt.ToString("yyyy-MM-dd");

            var measurement = this.sftDevice.GetMeasurement();
            if(measurement != null)
            {
                fileName += "_" + measurement.GForce + "g";
                fileName += "_" + measurement.PeakWidth + "ms";

                var err = sftDevice.GetError();
                if (err != null)
                {
                    if (fileName != "")
                    {
                        fileName += "_";
                    }
                    var msg = err.Split(new String[] { ":" }, StringSplitOptions.RemoveEmptyEntries)[1];
                    fileName += msg;
                }
            }

            return fileName;
        }

        private void SaveGraphButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.lastRawSampleData != null)
                {
                    var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                    saveFileDialog.FileName = this.GenerateFileName() + ".png";
                    saveFileDialog.Filter = "png|*.png";
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        /* Make the chart twice the size so that it fits once resized */
                        this.chart!.Width = this.chart.Width * 2;
                        this.chart.Height = this.chart.Height * 2;

                        this.chart!.SaveImage(saveFileDialog.FileName, WinForms.DataVisualization.Charting.ChartImageFormat.Png);

                        /* Reset size */
                        this.chart!.Width = this.chart.Width / 2;
                        this.chart.Height = this.chart.Height / 2;
                    }
                }
            }
            catch (Exception ex)
            {
                SolrivioMessageBox.Show(new SolrivioWindowWrapper(new System.Windows.Interop.WindowInteropHelper(this).Handle), ex.Message);
            }
        }

        /// <summary>
        /// Both radio buttons redraw from the stored samples, so switching modes does not download
        /// the capture again.
        /// </summary>
        private void GForceRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            this.DrawGraph();
        }

        private void AdcCountRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            this.DrawGraph();
        }
    }
}
