/*
 * Mirrors a connected device's front panel in a WPF user control by polling it over a serial
 * connection and showing its replies. When the connection raises its connected event, a 125 ms
 * timer starts cycling through eight phases and sends status queries on the UI thread.
 * MessageReceivedEventHandler moves each incoming StructuredMessage to the UI thread, records when
 * it arrived and routes it by command number to label, display or logger handlers. The timer and
 * the reply handler share lastResponseReceived: if no reply comes for two seconds, the timer
 * blanks the readouts instead of polling. Disconnection stops the timer and resets every
 * indicator.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using Alvezo.Framework.Communications;
using Alvezo.Framework.Controls;
using Alvezo.Framework.Messages;

namespace SA30.Console.Controls
{
    using Timer = System.Timers.Timer;
    using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

    public partial class SA30FrontPanel : UserControl
    {
        /// <summary>
        /// Serial link used for polling and as the source of the connect and disconnect events.
        /// Connection_OnConnected is the only place the timer is started, and it is subscribed only
        /// through this property's setter, so Timer_Elapsed never runs before a connection has been
        /// assigned.
        /// </summary>
        private RS232Connection connection = null;
        /// <summary>
        /// Encoder knob angle in degrees, starting at 90. Each rotation code moves it by 15 and it
        /// is never wrapped, so it can drift without bound, while sin and cos bring the dot back to
        /// the same place every 24 steps.
        /// </summary>
        private double degrees;
        private bool isSelected = false;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why Timer_Elapsed
        /// goes through the dispatcher before it touches any control.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Position 0 to 7 in the polling cycle. It advances only on ticks where the last reply is
        /// fresh and polling is not suspended.
        /// </summary>
        private int timerPhase;
        /// <summary>
        /// Set on the UI thread by MessageReceivedEventHandler and by IsSelected. Timer_Elapsed
        /// compares it with the current time to choose between polling and blanking.
        /// </summary>
        private DateTime lastResponseReceived;

        public SA30FrontPanel()
        {
            this.InitializeComponent();

            // PositionEncoder is not called here, so the encoder keeps its XAML placement until
            // the first rotation code arrives. From 90 degrees, the first clockwise step goes to
            // 75.
            this.degrees = 90.00;

            this.timerPhase = 0;
            // At 125 ms per tick, the eight-phase cycle in Timer_Elapsed takes exactly one second.
            // The timer is created stopped.
            this.timer = new Timer(125.0);
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer_Elapsed);
        }

        public RS232Connection Connection
        {
            get
            {
                return this.connection;
            }
            set
            {
                this.connection = value;
                // The same serial connection is also shared with the testPackages view.
                this.testPackages.Connection = this.connection;

                // The handlers are attached only for a non-null connection. Through them the
                // connection's state starts and stops polling.
                if (this.connection != null)
                {
                    this.connection.OnConnected += Connection_OnConnected;
                    this.connection.OnDisconnected += Connection_OnDisconnected;
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                // Polling is paused and resumed through the suspendTimer checkbox, which
                // Timer_Elapsed reads on every tick.
                this.isSelected = value;

                if (this.isSelected == true)
                {
                    this.suspendTimer.IsChecked = false;

                    // Without this reset, a control that has been deselected for more than two
                    // seconds would find its timestamp stale. Timer_Elapsed would then take the
                    // blanking branch, which sends no queries, so no reply could ever restore
                    // polling.
                    this.lastResponseReceived = DateTime.Now;
                }
                else
                {
                    this.suspendTimer.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Pure pass-through to testPackages. This control does not use the TCP/IP connection
        /// itself.
        /// </summary>
        public TCPIPConnection TCPIPConnection
        {
            get
            {
                return this.testPackages.TCPIPConnection;
            }
            set
            {
                this.testPackages.TCPIPConnection = value;
            }
        }

        /// <summary>
        /// Entry point for replies from the device. Dispatcher.Invoke runs the lambda synchronously
        /// on the UI thread, so the timestamp and the label updates are never raced by
        /// Timer_Elapsed, which also runs on that thread.
        /// </summary>
        public void MessageReceivedEventHandler(object sender, StructuredMessageEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                new Action (() =>
                {
                    this.lastResponseReceived = DateTime.Now;

                    this.HandleMessage(e.Message);
                }));
        }

        /// <summary>
        /// Dispatches on message.Command. Most branches read only Data[0], and the on/off style
        /// readouts treat zero as one state and any other value as the other. A command that
        /// matches no branch changes nothing.
        /// </summary>
        private void HandleMessage(StructuredMessage message)
        {
            if (message.Command == 0)
            {
                power.Content = message.Data[0] == 0 ? "Off" : "On";
            }
            if (message.Command == 2)
            {
                if (message.Data[0] == 0)
                {
                    phonesSocket.Fill = new SolidColorBrush(Colors.Silver);

                    headphones.Content = "Not Connected";
                }
                else
                {
                    phonesSocket.Fill = new SolidColorBrush(Colors.Green);

                    headphones.Content = "Connected";
                }
            }
            else if (message.Command == 4)
            {
                // Major version plus a two-digit minor: data bytes 1 and 5 show as "v1.05".
                softwareVersion.Content = string.Format("v{0}.{1:D2}", message.Data[0], message.Data[1]);
            }
            else if (message.Command == 13)
            {
                volume.Content = string.Format("{0}", message.Data[0]);
            }
            else if (message.Command == 14)
            {
                mute.Content = message.Data[0] == 0 ? "Muted" : "Not Muted";
            }
            else if (message.Command == 29)
            {
                // Codes 17 to 25 are the codes 1 to 9 plus 16, each with a "(PM)" suffix: 1 is
                // Phono and 17 is Phono (PM). A value not listed leaves the previous label in
                // place.
                switch (message.Data[0])
                {
                    case 0: currentSource.Content = "No Input"; break;
                    case 1: currentSource.Content = "Phono"; break;
                    case 4: currentSource.Content = "AV"; break;
                    case 8: currentSource.Content = "SAT"; break;
                    case 3: currentSource.Content = "PVR"; break;
                    case 6: currentSource.Content = "CD"; break;
                    case 2: currentSource.Content = "AUX"; break;
                    case 7: currentSource.Content = "BD"; break;
                    case 5: currentSource.Content = "STB"; break;
                    case 9: currentSource.Content = "USB"; break;
                    case 17: currentSource.Content = "Phono (PM)"; break;
                    case 20: currentSource.Content = "AV (PM)"; break;
                    case 24: currentSource.Content = "SAT (PM)"; break;
                    case 19: currentSource.Content = "PVR (PM)"; break;
                    case 22: currentSource.Content = "CD (PM)"; break;
                    case 18: currentSource.Content = "AUX (PM)"; break;
                    case 23: currentSource.Content = "BD (PM)"; break;
                    case 21: currentSource.Content = "STB (PM)"; break;
                    case 25: currentSource.Content = "USB (PM)"; break;
                }
            }
            else if (message.Command == 31)
            {
                headphoneOverride.Content = message.Data[0] == 0 ? "Off" : "On";
            }
            else if (message.Command == 59)
            {
                // Zero means centred. Values 1 to 127 are right offsets, and 128 and above are
                // left offsets with 128 taken off: 5 shows "R5" and 130 shows "L2".
                byte b = message.Data[0];

                if (b == 0)
                {
                    balance.Content = "Centered";
                }
                else if (b < 128)
                {
                    balance.Content = string.Format("R{0}", b);
                }
                else
                {
                    balance.Content = string.Format("L{0}", b - 128);
                }
            }
            else if (message.Command == 68)
            {
                // The default case covers 7 and every value above 8, all shown as "Analogue".
                switch (message.Data[0])
                {
                    case 0: sampleRate.Content = "32kHz"; break;
                    case 1: sampleRate.Content = "44.1kHz"; break;
                    case 2: sampleRate.Content = "48kHz"; break;
                    case 3: sampleRate.Content = "88.2kHz"; break;
                    case 4: sampleRate.Content = "96kHz"; break;
                    case 5: sampleRate.Content = "176.4kHz"; break;
                    case 6: sampleRate.Content = "192kHz"; break;
                    case 8: sampleRate.Content = "No Input"; break;
                    default: sampleRate.Content = "Analogue"; break;
                }
            }
            else if (message.Command == 81)
            {
                dcOffset.Content = message.Data[0] == 0 ? "OK" : "Detected";
            }
            else if (message.Command == 82)
            {
                shortCircuit.Content = message.Data[0] == 0 ? "OK" : "Detected";
            }
            else if (message.Command == 83)
            {
                // The payload is read as text rather than as single bytes.
                friendlyName.Content = message.DataAsString(true);
            }
            else if (message.Command == 84)
            {
                ipAddress.Content = string.Format("{0}.{1}.{2}.{3}", message.Data[0], message.Data[1], message.Data[2], message.Data[3]);
            }
            else if (message.Command == 85)
            {
                // Two bytes form a big-endian count, which is split into hours and remainder. For
                // example, 0x01,0x2C gives 300, shown as "5h 0m", and 0x00,0x2D gives 45, shown as
                // "45m".
                int time = (message.Data[0] * 256) + message.Data[1];
                int hours = time / 60;
                int minutes = time % 60;

                if (hours > 0)
                {
                    timeoutCounter.Content = string.Format("{0}h {1}m", hours, minutes);
                }
                else
                {
                    timeoutCounter.Content = string.Format("{0}m", minutes);
                }
            }
            else if (message.Command == 86)
            {
                lifterTemp.Content = string.Format("{0}C", message.Data[0]);
            }
            else if (message.Command == 87)
            {
                outputTemp.Content = string.Format("{0}C", message.Data[0]);
            }
            else if (message.Command == 90)
            {
                inputDetect.Content = message.Data[0] == 0 ? "None" : "Detected";
            }
            else if (message.Command == 91)
            {
                switch (message.Data[0])
                {
                    case 0: processorModeInput.Content = "No Input"; break;
                    case 1: processorModeInput.Content = "Phono"; break;
                    case 4: processorModeInput.Content = "AV"; break;
                    case 8: processorModeInput.Content = "SAT"; break;
                    case 3: processorModeInput.Content = "PVR"; break;
                    case 6: processorModeInput.Content = "CD"; break;
                    case 2: processorModeInput.Content = "AUX"; break;
                    case 7: processorModeInput.Content = "BD"; break;
                    case 5: processorModeInput.Content = "STB"; break;
                    case 9: processorModeInput.Content = "USB"; break;
                }
            }
            else if (message.Command == 92)
            {
                processorModeVolume.Content = string.Format("{0}", message.Data[0]);
            }
            else if (message.Command == 94)
            {
                // The same decoded string goes to both the logo and the model label.
                logo.Content = message.DataAsString(true);
                model.Content = message.DataAsString(true);
            }
            else if (message.Command == 0xb4)
            {
                // This is the reply to the 0xB4 query that Timer_Elapsed sends on even phases, so
                // the display is refreshed about four times a second.
                this.UpdateDisplay(message);
            }
            else if (message.Command == LoggerMessage.Command)
            {
                // Logger messages carry front-panel events such as knob turns, button presses and
                // LED changes, rather than status values.
                this.HandleLoggerMessage(message);
            }
            else if (message.Command == 0xF4)
            {
                if (message.Data[0] < 4)
                {
                }
            }
        }

        private void HandleLoggerMessage(StructuredMessage message)
        {
            // The wrapper exposes the event code as CodeValue. Codes not listed below are ignored.
            LoggerMessage loggerMessage = new LoggerMessage(message);

            switch (loggerMessage.CodeValue)
            {
                case 0xD0: // Clock-Wise
                    // Clockwise lowers the angle, for example from 90 to 75.
                    this.degrees -= 15.0;
                    this.PositionEncoder();
                    break;
                case 0xD1: // Counter Clock-Wise
                    // Counter-clockwise raises the angle, for example from 90 to 105.
                    this.degrees += 15.0;
                    this.PositionEncoder();
                    break;
                case 0xD2:
                    // This resets all nine buttons. The single-button codes that follow light only
                    // their own button and do not clear the others, so this code is what turns a
                    // lit button off.
                    this.buttonMute.Background = new SolidColorBrush(Colors.Silver);
                    this.buttonAux.Background = new SolidColorBrush(Colors.Silver);
                    this.buttonPhono.Background = new SolidColorBrush(Colors.Silver);
                    this.buttonSTB.Background = new SolidColorBrush(Colors.Silver);
                    this.buttonPVR.Background = new SolidColorBrush(Colors.Silver);
                    this.buttonAV.Background = new SolidColorBrush(Colors.Silver);
                    this.buttonBD.Background = new SolidColorBrush(Colors.Silver);
                    this.buttonCD.Background = new SolidColorBrush(Colors.Silver);
                    this.buttonSAT.Background = new SolidColorBrush(Colors.Silver);
                    break;
                case 0xD3: // Button Pressed
                    this.buttonMute.Background = new SolidColorBrush(Colors.Green);
                    break;
                case 0xD4: // Button Pressed
                    this.buttonAux.Background = new SolidColorBrush(Colors.Green);
                    break;
                case 0xD5: // Button Pressed
                    this.buttonPhono.Background = new SolidColorBrush(Colors.Green);
                    break;
                case 0xD6: // Button Pressed
                    this.buttonSTB.Background = new SolidColorBrush(Colors.Green);
                    break;
                case 0xD7: // Button Pressed
                    this.buttonPVR.Background = new SolidColorBrush(Colors.Green);
                    break;
                case 0xD8: // Button Pressed
                    this.buttonAV.Background = new SolidColorBrush(Colors.Green);
                    break;
                case 0xD9: // Button Pressed
                    this.buttonBD.Background = new SolidColorBrush(Colors.Green);
                    break;
                case 0xDA: // Button Pressed
                    this.buttonCD.Background = new SolidColorBrush(Colors.Green);
                    break;
                case 0xDB: // Button Pressed
                    this.buttonSAT.Background = new SolidColorBrush(Colors.Green);
                    break;
                case 0xDC:
                    // These two codes drive the same socket indicator that command 2 in
                    // HandleMessage sets.
                    this.phonesSocket.Fill = new SolidColorBrush(Colors.Green);
                    break;
                case 0xDD:
                    this.phonesSocket.Fill = new SolidColorBrush(Colors.Silver);
                    break;
                case 0xDE:
                    // Codes 0xDE to 0xE4 each set the RGB LED to one fixed colour. 0xDE sets
                    // Silver, which is also the unlit colour.
                    this.rgbLed.Fill = new SolidColorBrush(Colors.Silver);
                    break;
                case 0xDF:
                    this.rgbLed.Fill = new SolidColorBrush(Colors.Red);
                    break;
                case 0xE0:
                    this.rgbLed.Fill = new SolidColorBrush(Colors.Green);
                    break;
                case 0xE1:
                    this.rgbLed.Fill = new SolidColorBrush(Colors.Blue);
                    break;
                case 0xE2:
                    this.rgbLed.Fill = new SolidColorBrush(Colors.Orange);
                    break;
                case 0xE3:
                    this.rgbLed.Fill = new SolidColorBrush(Colors.Purple);
                    break;
                case 0xE4:
                    this.rgbLed.Fill = new SolidColorBrush(Colors.White);
                    break;
            }
        }

        /// <summary>
        /// Converts the angle to radians and sets the encoder's margins from its sine and cosine.
        /// For example, at 90 degrees sin is 1 and cos is 0, giving Margin (0, 0, 0, -44). At 75
        /// degrees the margin becomes right about 11.4 and bottom about -42.5.
        /// </summary>
        private void PositionEncoder()
        {
            // The comparison below tests radians against 180, so for most angles only the else
            // branch is taken. Both branches scale by 44, which puts the 8-pixel dot's centre
            // 22 pixels from the centre of the 60-pixel knob.
            double radians = (Math.PI * this.degrees) / 180.0;
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);

            if (radians > 180.0)
            {
                this.encoder.Margin = new System.Windows.Thickness(-44.0 * sin, 44.0 * cos, 0.0, 0.0);
            }
            else
            {
                this.encoder.Margin = new System.Windows.Thickness(0.0, 0.0, 44.0 * cos, -44.0 * sin);
            }
        }

        /// <summary>
        /// Runs once per tick on a pool thread. All the work, including reading the checkbox and
        /// sending the query, is marshalled onto the UI thread. Nothing happens while disconnected
        /// or when there is no application object.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if ((this.Connection.Connected == true) && (System.Windows.Application.Current != null))
            {
                System.Windows.Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        // This is the age of the last reply, measured when the dispatched lambda
                        // runs.
                        TimeSpan span = new TimeSpan(DateTime.Now.Ticks - this.lastResponseReceived.Ticks);

                        // Polling only continues while the last reply is under two seconds old, or
                        // before any reply has arrived (Ticks of 0).
                        if ((this.lastResponseReceived.Ticks == 0) || (span.TotalSeconds < 2))
                        {
                            // IsChecked is a nullable bool, so a null value also counts as not
                            // suspended.
                            if (this.suspendTimer.IsChecked != true)
                            {
                                bool sendMessage = false;
                                StructuredMessage message = new StructuredMessage();

                                message.Zone = StructuredMessageZone.One;
                                message.Data = new byte[1] { 0xF0 };

                                // Across one cycle, phases 0, 2, 4 and 6 send 0xB4, phase 1 sends
                                // 0x5D and phase 5 sends 0xF4. Phases 3 and 7 send nothing. Each
                                // query carries the single data byte set above.
                                if ((this.timerPhase % 2) == 0)
                                {
                                    message.Command = 0xB4;
                                    sendMessage = true;
                                }
                                else if (this.timerPhase == 1)
                                {
                                    message.Command = 0x5D;
                                    sendMessage = true;
                                }
                                else if (this.timerPhase == 5)
                                {
                                    message.Command = 0xF4;
                                    sendMessage = true;
                                }

                                // The phase wraps from 7 back to 0.
                                this.timerPhase = this.timerPhase < 7 ? this.timerPhase + 1 : 0;

                                // Connected is checked again because the link may have dropped
                                // between the tick and the dispatched call.
                                if ((sendMessage == true) && (this.Connection != null) && (this.Connection.Connected == true))
                                {
                                    this.Connection.Send(message);
                                }
                            }
                        }
                        else
                        {
                            // This branch runs on every tick while replies are stale, keeping the
                            // readouts blank. Unlike the disconnect handler, it leaves the logo,
                            // the RGB LED and the phones socket as they are. It sends no queries,
                            // so it is left only when some message arrives or when IsSelected is
                            // set to true.
                            this.vfd.Data = new byte[32];
                            this.model.Content = string.Empty;
                            this.softwareVersion.Content = string.Empty;
                            this.power.Content = string.Empty;
                            this.timeoutCounter.Content = string.Empty;
                            this.outputTemp.Content = string.Empty;
                            this.lifterTemp.Content = string.Empty;
                            this.dcOffset.Content = string.Empty;
                            this.shortCircuit.Content = string.Empty;
                            this.friendlyName.Content = string.Empty;
                            this.ipAddress.Content = string.Empty;
                            this.currentSource.Content = string.Empty;
                            this.sampleRate.Content = string.Empty;
                            this.inputDetect.Content = string.Empty;
                            this.volume.Content = string.Empty;
                            this.balance.Content = string.Empty;
                            this.mute.Content = string.Empty;
                            this.headphones.Content = string.Empty;
                            this.headphoneOverride.Content = string.Empty;
                            this.processorModeInput.Content = string.Empty;
                            this.processorModeVolume.Content = string.Empty;
                        }
                    }));
            }
        }

        /// <summary>
        /// Hands the raw payload of the 0xB4 reply to the display control as it is.
        /// </summary>
        private void UpdateDisplay(StructuredMessage message)
        {
            this.vfd.Data = message.Data;
        }

        private void Connection_OnConnected(object sender, EventArgs e)
        {
            // Starting an already-running System.Timers.Timer has no further effect, so repeated
            // connected events do not stack ticks.
            this.timer.Start();
        }

        private void Connection_OnDisconnected(object sender, EventArgs e)
        {
            // The timer is stopped and the indicators are reset only when an application object
            // exists to dispatch to.
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        // The timer is stopped first, inside the same UI-thread call, so a tick
                        // that is already queued finds Connected false or simply polls nothing
                        // before the labels are cleared.
                        this.timer.Stop();

                        // A zero-filled 32-byte buffer blanks the display, the same value the
                        // stale-reply branch uses.
                        this.vfd.Data = new byte[32];

                        // The LED shows red while disconnected. Logger codes set it again once
                        // events arrive.
                        this.rgbLed.Fill = new SolidColorBrush(Colors.Red);
                        this.power.Content = string.Empty;
                        this.phonesSocket.Fill = new SolidColorBrush(Colors.Silver);
                        this.headphones.Content = string.Empty;
                        this.softwareVersion.Content = string.Empty;
                        this.volume.Content = string.Empty;
                        this.mute.Content = string.Empty;
                        this.currentSource.Content = string.Empty;
                        this.headphoneOverride.Content = string.Empty;
                        this.balance.Content = string.Empty;
                        this.sampleRate.Content = string.Empty;
                        this.dcOffset.Content = string.Empty;
                        this.shortCircuit.Content = string.Empty;
                        this.friendlyName.Content = string.Empty;
                        this.ipAddress.Content = string.Empty;
                        this.timeoutCounter.Content = string.Empty;
                        this.lifterTemp.Content = string.Empty;
                        this.outputTemp.Content = string.Empty;
                        this.inputDetect.Content = string.Empty;
                        this.processorModeInput.Content = string.Empty;
                        this.processorModeVolume.Content = string.Empty;
                        this.logo.Content = string.Empty;
                        this.model.Content = string.Empty;
                    }));
            }
        }

        private void TestPackageView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        private void ResetTests_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clears the test state held by the testPackages view.
            this.testPackages.ResetTests();
        }
    }
}
