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

        public bool IsReading = false;

        public System.Timers.Timer _timer;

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
            _timer.Elapsed += (sender, e) => {
                if (IsReading) return;
                Dispatcher.Invoke(new Action(() =>
                {
                    Title = "HT66 Diagnosis Tool " + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                }));
            };
            _timer.Start();
        }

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
                txtID.Text = Encoding.ASCII.GetString(pData, 0, pData.Length);



                pData = new byte[21];
                bHReturn = SendHReadData(hDevice, 0xC7, pData, pData.Length, 0x00003fc0);
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("Read setting failed!", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (pData[3] == 1) rbtTemperatureUnit2.IsChecked = true; else rbtTemperatureUnit1.IsChecked = true;

                int d1 = pData[4 + 1] * 256 + pData[4];
                int d2 = pData[6 + 1] * 256 + pData[6];
                if (d1 > 32767) txtHT.Text = Convert.ToString((d1 - 65536) / 10); else txtHT.Text = Convert.ToString(d1 / 10);
                if (d2 > 32767) txtLT.Text = Convert.ToString((d2 - 65536) / 10); else txtLT.Text = Convert.ToString(d2 / 10);
                txtInterval.Text = Convert.ToString(pData[12 + 1] * 256 + pData[12]);
                txtDelayTime.Text = Convert.ToString(pData[14]);

                string date0 = Convert.ToString(pData[15] + 1980);
                string date1 = Convert.ToString(pData[16]);
                string date2 = Convert.ToString(pData[17]);
                string date3 = Convert.ToString(pData[18]);
                string date4 = Convert.ToString(pData[19]);
                string date5 = Convert.ToString(pData[20]);
                txtDeviceDateTime.Text = Convert.ToDateTime(date0 + "/" + date1 + "/" + date2 + " " + date3 + ":" + date4 + ":" + date5).ToString("yyyy/MM/dd HH:mm:ss");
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

        private void ReadData()
        {
            if (IsReading) return;

            IsReading = true;
            try
            {
                IntPtr hDevice = FindDevice(vendor, product, null);

                byte[] pData = new byte[20];
                bool bHReturn = SendHReadData(hDevice, 0XE8, pData, pData.Length, 0x03000000);
                string strHex2 = BitConverter.ToString(pData).Replace("-", "");
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("The connection device failed! Please insert the device into the computer USB interface", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int d = pData[15] * 256 + pData[14];
                double temperature = 0;
                if (d > 32767)  temperature = (d - 65536) / 10.0;
                else temperature = d / 10.0;
                labTemp.Content = String.Concat(temperature) ?? "";


                int d2 = pData[18] * 256 + pData[17];
                labattery.Content = String.Concat(d2 / 1000.0) ?? "";

                pData = new byte[7];
                 bHReturn = SendHReadData(hDevice, 0XE8, pData, pData.Length, 0x00003a70);
                strHex2 = BitConverter.ToString(pData).Replace("-", "");
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("The connection device failed! Please insert the device into the computer USB interface", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                lab3a.Content = "0x" + strHex2;


                pData = new byte[16];
                bHReturn = SendHReadData(hDevice, 0XE8, pData, pData.Length, 0x00003ff0);
                strHex2 = BitConverter.ToString(pData).Replace("-", "");
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("The connection device failed! Please insert the device into the computer USB interface", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                lab3f.Text = "0x" + strHex2;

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

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            ReadSetting();
            ReadData();
        }

        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string addr0 = "";
                addr0 = "00";
                if (rbInternalFlash.IsChecked == true) addr0 = "01"; else
                if (rbExternalFlash.IsChecked == true) addr0 = "02";

                if (!Regex.IsMatch(txtAddress.Text.Trim().ToUpper(), "[A-F0-9]{6}"))
                {
                    MessageBox.Show("Address error!", "Prompt", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                addr0 = addr0 + txtAddress.Text;

                int readLength = Convert.ToInt32(txtLength.Text);

                IntPtr hDevice = FindDevice(vendor, product, null);
                byte[] pData = new byte[readLength];
                bool bHReturn = SendHReadData(hDevice, 0XE8, pData, pData.Length, BytesToInt(ConvertBytes(addr0)));
                string strHex2 = BitConverter.ToString(pData).Replace("-", "");
                if (!bHReturn)
                {
                    CloseHandle(hDevice);
                    MessageBox.Show("The connection device failed! Please insert the device into the computer USB interface", "Prompt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                txtRead.Text = "0x" + strHex2;
                CloseHandle(hDevice);
            }
            catch (Exception)
            {
                MessageBox.Show("The parameters are filled in!", "Prompt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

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
            return (bytes[3] & 0xff) | ((bytes[2] & 0xff) << 8) | ((bytes[1] & 0xff) << 16) | ((bytes[0] & 0xff) << 24);
        }

    }
}
