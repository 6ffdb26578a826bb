/*
 * Samples energy readings for 14 channels and draws them as a histogram image in a WPF analyzer
 * view. While scanning is on, each reply or timeout of the scanEnergy command sends the next
 * request, so replies drive the loop rather than the timer. Each reply's bytes go into one
 * ChannelData histogram per channel under a shared lock. A 500 ms timer rebuilds the graph bitmap
 * on the UI thread. ColorScale maps counts from low to high along hue from blue to red, and the
 * same mapping draws the static scale bar.
 */
using Fenrevel.SignaLink;
using Fenrevel.Wpf;
using System;
using System.Linq;
using System.Timers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fenrevel.Wss.SetupTool.Features.Analyzer
{
    /// <summary>
    /// Histogram of one channel's readings: Energy[v] counts how often value v arrived, Samples
    /// counts every positive reading, and Highest tracks the largest single bin count.
    /// </summary>
    internal class ChannelData
    {
        // the maximium energy displayed will be 80, and don't bother going into space...
        public int[] Energy = new int[80];
        public int Samples = 0;
        public int Highest = 0;

        /// <summary>
        /// A reading of 0 is ignored entirely, and a reading of 80 or more is counted in Samples
        /// but not binned. Example: AddSample(5) twice, then AddSample(90), leaves Energy[5] = 2,
        /// Samples = 3 and Highest = 2.
        /// </summary>
        public void AddSample(int val)
        {
            // val of 0xff is bogus, 0 is background noise.
            if (val > 0)
            {
                Samples++;
                if (val >= 80)
                    return;   // BYE YOU'RE DROPPING OUT OF SPACE!

                // no more exceptions due to out of range
                Energy[val]++;

                // update the highest number, this is used to determine
                // the "maximum" displayed value
                if (Energy[val] > Highest)
                    Highest = Energy[val];
            }
        }

        public void Clear()
        {
            for (int i = 0; i < Energy.Length; i++) Energy[i] = 0;
            Samples = 0;
        }
    }

    /// <summary>
    /// View Model for the channel energy analyzer
    /// </summary>
    internal sealed class AnalyzerViewModel : BindableBase, IDisposable
    {
        private readonly PythonCommunicator _communicator;

        /// <summary>
        /// One histogram per channel; the index matches the reading's position in each scanEnergy
        /// reply. Writes from replies and reads while building the bitmap both go through
        /// _dataLock.
        /// </summary>
        public ChannelData[] Data = new ChannelData[14];
        private readonly object _dataLock = new object();

        private bool _isRunning;
        public bool IsScanning
        {
            get => _isRunning;
            set => SetProperty(ref _isRunning, value);
        }

        private readonly Timer _drawTimer;

        /// <summary>1 while a scanEnergy request waits for its reply or timeout.</summary>
        private int _requestPending;

        public BitmapSource GraphBitmap { get; set; }

        public BitmapSource ScaleBitmap { get; set; }

        private int _sampleCount;
        public int SampleCount
        {
            get => _sampleCount;
            set => SetProperty(ref _sampleCount, value);
        }

        private int _highPercent;
        public int HighScale
        {
            get => _highPercent;
            set => SetProperty(ref _highPercent, value);
        }

        public ICommand ClearCommand { get; set; }
        public ICommand ToggleCommand { get; set; }
        public ICommand CloseCommand { get; set; }

        public event EventHandler Close;

        public AnalyzerViewModel(PythonCommunicator communicator)
        {
            _communicator = communicator;

            for (int i = 0; i < 14; i++)
                Data[i] = new ChannelData();

            // Elapsed fires on a thread-pool thread, so the handler marshals to the UI dispatcher
            // before touching bound properties and building the bitmap.
            _drawTimer = new Timer(500);
            _drawTimer.Elapsed += (sender, args) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => RefreshDisplay(true));
            };

            // Stopping only clears the flag and the timer. A reply already in flight is still
            // stored, but ScanResponse then sees the flag off and sends no further request.
            ToggleCommand = new DelegateCommand(() =>
            {
                if (_isRunning)
                {
                    _drawTimer.Stop();
                    IsScanning = false;
                    RefreshDisplay(true);
                }
                else
                    StartScanning();
            });

            // Also resets Highest, under the lock so a reply arriving mid-reset cannot leave some
            // bins counted and others cleared.
            ClearCommand = new DelegateCommand(() =>
            {
                lock (_dataLock)
                {
                    for (int i = 0; i < 14; i++)
                    {
                        Data[i].Highest = 0;
                        Data[i].Samples = 0;
                        for (int j = 0; j < Data[i].Energy.Length; j++)
                        {
                            Data[i].Energy[j] = 0;
                        }
                    }
                }

                RefreshDisplay(true);
            });

            // Stops scanning and the timer before raising Close, which the window handles by
            // closing itself.
            CloseCommand = new DelegateCommand(() =>
            {
                IsScanning = false;
                _drawTimer.Stop();
                Close?.Invoke(this, EventArgs.Empty);
            });

            // create the color bar
            ScaleBitmap = GenerateScale();

            // start up the scanner
            StartScanning();
        }

        /// <summary>
        /// The flag is set before the first request so that ScanResponse keeps the loop going when
        /// the reply comes back.
        /// </summary>
        private void StartScanning()
        {
            IsScanning = true;

            // start the scan of the first channel
            ScanEnergyRequest();

            // start the crazy...
            _drawTimer.Start();
        }

        /// <summary>
        /// The pending marker is cleared first; otherwise the guard in ScanEnergyRequest would
        /// swallow the follow-up request sent at the end. Byte i of the reply is a reading for
        /// channel i. Bytes beyond the 14th are ignored, and a shorter reply updates only the
        /// channels it covers.
        /// </summary>
        private void ScanResponse(Message msg)
        {
            System.Threading.Interlocked.Exchange(ref _requestPending, 0);
            lock (_dataLock)
            {
                // store the value for this channel
                for (int i = 0; i < 14 && i < msg.Data.Length; i++)
                {
                    Data[i].AddSample(msg.Data[i]);
                }
            }

            if (_isRunning) ScanEnergyRequest();
        }

        /// <summary>
        /// A timeout leaves the histograms untouched but keeps the loop going.
        /// </summary>
        private void ScanTimeout()
        {
            // try again...
            System.Threading.Interlocked.Exchange(ref _requestPending, 0);
            if (_isRunning) ScanEnergyRequest();
        }

        /// <summary>
        /// Sends nothing while a request is pending, so a restart soon after a stop does not start
        /// a second loop beside the one that the pending reply carries on.
        /// </summary>
        private void ScanEnergyRequest()
        {
            // Exchange sets the marker and returns its old value atomically, so when two callers
            // race only the one that saw 0 sends.
            if (System.Threading.Interlocked.Exchange(ref _requestPending, 1) == 1) return;
            _communicator.ExecuteCommandWithResponse(_communicator.BridgeAddress, "scanEnergy", ScanResponse, ScanTimeout, null);
        }

        /// <summary>
        /// HighScale is the tallest bin divided by channel 0's sample count, in percent: a highest
        /// bin of 30 with 60 samples gives 50. SampleCount also comes from channel 0 alone.
        /// GraphBitmap's setter raises no notification, so the change is raised by hand after
        /// replacing it.
        /// </summary>
        private void RefreshDisplay(bool regenGraph)
        {
            // wallow a bit...
            var high = Data.Max(d => d.Highest);
            if (Data[0].Samples != 0)
                HighScale = (int)((float)high / Data[0].Samples * 100);
            else
                HighScale = 0;

            SampleCount = Data[0].Samples;

            if (regenGraph)
            {
                GraphBitmap = CreateImage();
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(GraphBitmap)));
            }
        }

        /// <summary>
        /// Builds a strip 150 pixels wide and 1 pixel tall whose pixel i uses GetColor(i / 150),
        /// running from blue on the left toward red on the right; the stride is 150 * 3 = 450
        /// bytes. The top three bytes of GetColor's packed value are already in B, G, R order for
        /// Bgr24.
        /// </summary>
        private BitmapSource GenerateScale()
        {
            // generate a 150x1 24-bit bitmap containing the colors used for the graph...
            byte[] image = new byte[150 * 3];
            for (int i = 0; i < 150; i++)
            {
                double val = i / 150.0f;
                uint col = GetColor(val);
                image[i * 3] = (byte)((col & 0xFF000000) >> 24);
                image[i * 3 + 1] = (byte)((col & 0xFF0000) >> 16);
                image[i * 3 + 2] = (byte)((col & 0xFF00) >> 8);
            }

            return BitmapSource.Create(
                150, 1, 96, 96,
                PixelFormats.Bgr24, null, image, 450);
        }

        /// <summary>
        /// Builds a 14-column image with one column per channel and one row per energy value, so
        /// row i shows Energy[i]. Each bin's color is its count divided by the tallest bin across
        /// all channels, so the busiest bin is red and rarer ones shift toward blue; empty bins
        /// stay transparent. The lock stops replies from changing counts while the image is built.
        /// </summary>
        private BitmapSource CreateImage()
        {
            int numRows = Data[0].Energy.Length;

            // generate a BGRA image 14x`numRows`
            byte[] image = new byte[14 * numRows * 4];

            lock (_dataLock)
            {
                int high = Data.Max(d => d.Highest);

                for (int c = 0; c < 14; c++)
                {
                    for (int i = 0; i < numRows; i++)
                    {
                        // Rows are laid out one after another, with 4 bytes per pixel and 56 bytes
                        // per row: channel 2, value 3 lands at 3 * 56 + 8 = 176.
                        int offset = (i * 14 * 4) + (c * 4);
                        int val = Data[c].Energy[i];
                        double percent = (double)val / high;

                        uint col = GetColor(percent);

                        /* BitmapSource uses BGR so order kinda matters */
                        if (val == 0)
                        {
                            /* fully transparent */
                            image[offset++] = 0;
                            image[offset++] = 0;
                            image[offset++] = 0;
                            image[offset] = 0;
                        }
                        else
                        {
                            /* the color is packed as BGR in the upper three bytes, followed by full alpha */
                            image[offset++] = (byte)((col & 0xFF000000) >> 24);
                            image[offset++] = (byte)((col & 0xFF0000) >> 16);
                            image[offset++] = (byte)((col & 0xFF00) >> 8);
                            image[offset] = 0xff;
                        }
                    }
                }
            }

            return BitmapSource.Create(
                14, numRows, 96, 96,
                PixelFormats.Bgra32, null, image, 14 * 4);
        }

        /// <summary>
        /// Maps 0..1 to hue 240 (blue) down to hue 0 (red) at full saturation and value. It packs
        /// the result as B, G, R in the upper three bytes, with 0xFF in the lowest byte, matching
        /// the byte order both bitmaps read. Example: 0.5 gives hue 120, pure green, packed as
        /// 0x00FF00FF.
        /// </summary>
        private uint GetColor(double val)
        {
            ColorScale.HsvToRgb(
                240.0 * (1.0 - val), 1, 1,
                out int r, out int g, out int b);

            return (uint)((b << 24) + (g << 16) + (r << 8) + 0xff);
        }

        public void Dispose()
        {
            _drawTimer?.Dispose();
        }
    }

    internal static class ColorScale
    {
        /// <summary>
        /// Converts a hue in degrees, first wrapped into 0..360, plus S and V in 0..1, to RGB
        /// components in 0..255. The hue's 60-degree sector decides which component equals V, which
        /// one falls (qv) and which one rises (tv). Example: h = 120 gives sector 2 and f = 0, so R
        /// = 0, G = 1, B = 0, which becomes (0, 255, 0).
        /// </summary>
        public static void HsvToRgb(double h, double S, double V,
            out int r, out int g, out int b)
        {
            while (h < 0) { h += 360.0; };
            while (h >= 360) { h -= 360.0; };
            double R, G, B;
            if (V <= 0)
            { R = G = B = 0; }
            else if (S <= 0) //HSV from 0 to 1
            {
                R = G = B = V;
            }
            else
            {
                var hf = h / 60.0;
                var i = (int)System.Math.Floor(hf);
                var f = hf - i;
                var pv = V * (1 - S);
                var qv = V * (1 - S * f);
                var tv = V * (1 - S * (1 - f));
                switch (i)
                {
                    // Red is the dominant color
                    case 0:
                        R = V;
                        G = tv;
                        B = pv;
                        break;

                    // Green is the dominant color
                    case 1:
                        R = qv;
                        G = V;
                        B = pv;
                        break;

                    case 2:
                        R = pv;
                        G = V;
                        B = tv;
                        break;

                    // Blue is the dominant color
                    case 3:
                        R = pv;
                        G = qv;
                        B = V;
                        break;

                    case 4:
                        R = tv;
                        G = pv;
                        B = V;
                        break;

                    case 5:
                        R = V;
                        G = pv;
                        B = qv;
                        break;

                    case 6:
                        R = V;
                        G = tv;
                        B = pv;
                        break;

                    case -1:
                        R = V;
                        G = pv;
                        B = qv;
                        break;

                    default:
                        R = G = B = V; // Just pretend its black/white
                        break;
                }
            }

            // Clamping keeps each component within a byte when S or V lies outside 0..1.
            r = Clamp((int)(R * 255.0));
            g = Clamp((int)(G * 255.0));
            b = Clamp((int)(B * 255.0));
        }
        private static int Clamp(int i)
        {
            if (i < 0) return 0;
            if (i > 255) return 255;
            return i;
        }
    }

}
