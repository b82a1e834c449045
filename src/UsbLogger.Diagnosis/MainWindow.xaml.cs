/*
 * Reads a USB data logger through the native SCSI.dll exports and shows its settings, live
 * readings and raw memory in the window. Each read finds the device with FindDevice, makes one or
 * more SendHReadData calls that fill a buffer of the caller's size from a command byte and a
 * 32-bit address, decodes the bytes into controls, and closes the handle with CloseHandle. The
 * IsReading flag is shared by ReadSetting, ReadData and the title timer. While it is set, a second
 * read cannot start and the clock in the title stops updating. btnRead_Click builds an address
 * from the memory radio buttons plus six hex digits and turns it into an int with ConvertBytes and
 * BytesToInt.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace UsbLogger.Diagnosis
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindDevice(string ven, string product, string ver);

        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool SendHWriteData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        [DllImport("SCSI.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool SendHReadData(IntPtr hDrive, byte cmd_id, byte[] pData, int nLength, int nStartAddr);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("msvcrt.dll")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, Int64 size);

        public const string vendor = "TZone";
        public const string product = "TZ USBDataLogger";

        /// <summary>
        /// Set while a device read is in progress, and cleared in each read's finally block so that
        /// a failed read does not block later ones.
        /// </summary>
        public bool IsReading = false;

        public System.Timers.Timer _timer;

        /// <summary>
        /// The settings controls are disabled, so values read from the device are shown but cannot
        /// be edited.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();

            rbtTemperatureUnit1.IsEnabled = false;
            rbtTemperatureUnit2.IsEnabled = false;
            txtID.IsEnabled = false;
            txtLT.IsEnabled = false;
            txtHT.IsEnabled = false;
            txtInterval.IsEnabled = false;
            txtDelayTime.IsEnabled = false;
            txtDeviceDateTime.IsEnabled = false;

            Title = "HT66 Diagnosis Tool " + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
            _timer = new System.Timers.Timer(interval: 1000);
            // Elapsed runs on a thread-pool thread, so the title is changed through
            // Dispatcher.Invoke on the UI thread.
            _timer.Elapsed += (sender, e) => {
                if (IsReading) return;
                Dispatcher.Invoke(new Action(() =>
                {
                    Title = "HT66 Diagnosis Tool " + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                }));
            };
            _timer.Start();
        }

        /// <summary>
        /// Makes two reads on one handle, an ASCII ID first and then a 21-byte settings block, and
        /// stops at the first read that fails.
        /// </summary>
        private void ReadSetting()
        {
            if (IsReading) return;

            IsReading = true;
            try
            {
                IntPtr hDevice = FindDevice(vendor, product, null);

                byte[] pData = new byte[12];
                bool bHReturn = SendHReadData(hDevice, 0xE8, pData, pData.Length, 0x01002100);
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("Read setting failed!", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // All 12 bytes are decoded, so any padding bytes the device returns stay in the
                // text.
                txtID.Text = Encoding.ASCII.GetString(pData, 0, pData.Length);



                pData = new byte[21];
                bHReturn = SendHReadData(hDevice, 0xC7, pData, pData.Length, 0x00003fc0);
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("Read setting failed!", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only a value of exactly 1 selects the second unit; every other value selects the
                // first.
                if (pData[3] == 1) rbtTemperatureUnit2.IsChecked = true; else rbtTemperatureUnit1.IsChecked = true;

                // Limits are little-endian 16-bit values in tenths, read as signed by subtracting
                // 65536 above 32767. For example, bytes 0x2C,0x01 give 300, shown as 30, and
                // 0x38,0xFF give 65336, which becomes -200 and is shown as -20. Integer division
                // drops the fraction, so 255 is shown as 25.
                int highLimit = pData[4 + 1] * 256 + pData[4];
                int lowLimit = pData[6 + 1] * 256 + pData[6];
                if (highLimit > 32767) txtHT.Text = Convert.ToString((highLimit - 65536) / 10); else txtHT.Text = Convert.ToString(highLimit / 10);
                if (lowLimit > 32767) txtLT.Text = Convert.ToString((lowLimit - 65536) / 10); else txtLT.Text = Convert.ToString(lowLimit / 10);
                // Interval is an unsigned little-endian 16-bit value, while the delay is a single
                // byte.
                txtInterval.Text = Convert.ToString(pData[12 + 1] * 256 + pData[12]);
                txtDelayTime.Text = Convert.ToString(pData[14]);

                // The year byte is an offset from 1980, and the other fields are plain byte
                // values. Convert.ToDateTime parses the joined string, so an invalid date throws
                // and leads to the catch message.
                string year = Convert.ToString(pData[15] + 1980);
                string month = Convert.ToString(pData[16]);
                string day = Convert.ToString(pData[17]);
                string hour = Convert.ToString(pData[18]);
                string minute = Convert.ToString(pData[19]);
                string second = Convert.ToString(pData[20]);
                txtDeviceDateTime.Text = Convert.ToDateTime(year + "/" + month + "/" + day + " " + hour + ":" + minute + ":" + second).ToString("yyyy/MM/dd HH:mm:ss");
                CloseHandle(hDevice);
            }
            catch (Exception)
            {
                MessageBox.Show("Read setting failed!", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                IsReading = false;
            }
        }

        /// <summary>
        /// Makes three reads on one handle: a 20-byte status block that is decoded into temperature
        /// and battery, then two raw blocks shown as hex.
        /// </summary>
        private void ReadData()
        {
            if (IsReading) return;

            IsReading = true;
            try
            {
                IntPtr hDevice = FindDevice(vendor, product, null);

                byte[] pData = new byte[20];
                bool bHReturn = SendHReadData(hDevice, 0XE8, pData, pData.Length, 0x03000000);
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("The connection device failed! Please insert the device into the computer USB interface", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Temperature is signed 16-bit little-endian in tenths and is divided by 10.0, so
                // the decimal is kept. For example, 255 becomes 25.5 and 65281 becomes -25.5.
                int rawTemperature = pData[15] * 256 + pData[14];
                double temperature = 0;
                if (rawTemperature > 32767)  temperature = (rawTemperature - 65536) / 10.0;
                else temperature = rawTemperature / 10.0;
                labTemp.Content = Convert.ToString(temperature);


                // The battery reading is in millivolts, so 3000 is shown as 3.
                int batteryMillivolts = pData[18] * 256 + pData[17];
                labattery.Content = Convert.ToString(batteryMillivolts / 1000.0);

                pData = new byte[7];
                 bHReturn = SendHReadData(hDevice, 0XE8, pData, pData.Length, 0x00003a70);
                // The hex string is built before the result is checked, but it is shown only when
                // the read succeeds.
                string strHex = BitConverter.ToString(pData).Replace("-", "");
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("The connection device failed! Please insert the device into the computer USB interface", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                lab3a.Content = "0x" + strHex;


                pData = new byte[16];
                bHReturn = SendHReadData(hDevice, 0XE8, pData, pData.Length, 0x00003ff0);
                strHex = BitConverter.ToString(pData).Replace("-", "");
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("The connection device failed! Please insert the device into the computer USB interface", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                lab3f.Text = "0x" + strHex;

                CloseHandle(hDevice);



            }
            catch (Exception)
            {
                MessageBox.Show("Unknown error!", "Prompt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsReading = false;
            }
        }

        /// <summary>
        /// The two reads run one after the other on the UI thread. ReadSetting clears IsReading in
        /// its finally block, so ReadData is not skipped.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            ReadSetting();
            ReadData();
        }

        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The address starts with a memory-select byte: "00" by default, "01" for internal
                // flash and "02" for external flash.
                string address = "00";
                if (rbInternalFlash.IsChecked == true) address = "01"; else
                if (rbExternalFlash.IsChecked == true) address = "02";

                if (!Regex.IsMatch(txtAddress.Text.Trim().ToUpper(), "[A-F0-9]{6}"))
                {
                    MessageBox.Show("Address error!", "Prompt", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Together with six hex digits this makes eight hex characters, which is four
                // bytes. For example, external flash with "001000" gives "02001000", which is
                // 0x02001000.
                address = address + txtAddress.Text;

                // A non-numeric length makes Convert.ToInt32 throw, which shows the catch message.
                int readLength = Convert.ToInt32(txtLength.Text);

                IntPtr hDevice = FindDevice(vendor, product, null);
                byte[] pData = new byte[readLength];
                bool bHReturn = SendHReadData(hDevice, 0XE8, pData, pData.Length, BytesToInt(ConvertBytes(address)));
                string strHex = BitConverter.ToString(pData).Replace("-", "");
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("The connection device failed! Please insert the device into the computer USB interface", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                txtRead.Text = "0x" + strHex;
                CloseHandle(hDevice);
            }
            catch (Exception)
            {
                MessageBox.Show("The parameters are filled in!", "Prompt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Turns each pair of hex characters into one byte, for example "0A1F" becomes {0x0A,
        /// 0x1F}. It returns null at the first pair that is not hex, and an odd final character is
        /// ignored.
        /// </summary>
        public static byte[] ConvertBytes(string hexString)
        {
            hexString = hexString.ToUpper();
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < hexString.Length / 2; i++)
            {
                string strTemp = hexString.Substring(i * 2, 2);
                if (Regex.IsMatch(strTemp, "[A-F0-9]{2}"))
                    returnBytes[i] = Convert.ToByte(strTemp, 16);
                else
                    return null;
            }
            return returnBytes;
        }

        /// <summary>  
        /// 将字节数组的前4位转换为一个int  
        /// </summary>  
        public static int BytesToInt(byte[] bytes)
        {
            // Reads the bytes big-endian, with bytes[0] as the most significant. For example,
            // {0x02,0x00,0x10,0x00} gives 0x02001000. The array must hold at least four bytes.
            return (bytes[3] & 0xff) | ((bytes[2] & 0xff) << 8) | ((bytes[1] & 0xff) << 16) | ((bytes[0] & 0xff) << 24);
        }

    }
}
