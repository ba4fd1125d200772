/*
 * Finds attached USB devices with a matching vendor id and either of two product ids, and reads
 * the serial string of each. AllDeviceSerialNumbers calls AllDevices and parses a number out of
 * each serial; the second product id is 0xFFFF until PID_m changes it.
 */
using System;
using System.Collections.Generic;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace PDDevices
{
    public class PDDevices
    {
        private const int vid = 0x16d0;     // SOLVARIO vendor id
        private const int pid_l = 0x0551;	// SOLVARIO product id
        private static int pid_m = 0xFFFF;

        /// <summary>
        /// The finder filters on vendor id only; product ids are checked in the loop below.
        /// </summary>
        private static UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(vid);

        public static string[] AllDevices
        {
            get
            {
                UsbDevice.ForceLibUsbWinBack = false;
                UsbRegDeviceList Devices = UsbDevice.AllLibUsbDevices.FindAll(MyUsbFinder);

                // Sized for every vendor match, but only the first i slots get filled, so they are
                // copied into an exact-size array at the end.
                string[] all_short_SN = new string[Devices.Count];
                int i = 0;

                for (int j = 0; j < Devices.Count; j++)
                {
                    // check PID of device is the same as one of the SOLVARIO ones
                    if ((Devices[j].Pid == pid_l) || (Devices[j].Pid == pid_m))
                    {
                        // Device opens a handle, or gives null when the open fails; the handle is
                        // closed once the serial has been read.
                        UsbDevice device = Devices[j].Device;
                        if (device != null)
                        {
                            all_short_SN[i] = device.Info.SerialString;
                            device.Close();
                            i++;
                        }
                    }
                }
                string[] all_SNs = new string[i];

                for (int k = 0; k < i; k++)
                {
                    all_SNs[k] = all_short_SN[k];
                }
                return all_SNs;
            }
        }

        public static int[] AllDeviceSerialNumbers
        {
            get
            {
                string[] SNs = AllDevices;
                int[] ECU_numbers = new int[AllDevices.Length];

                for (int i = 0; i < ECU_numbers.Length; i++)
                {
                    // Keeps characters 7 to 11: "ABCDEFG01234XY" gives "01234", then 1234. Serials
                    // shorter than 12 characters throw here.
                    string num_str = SNs[i].Remove(12).Remove(0, 7).Trim();
                    ECU_numbers[i] = Convert.ToInt16(num_str);
                }
                return ECU_numbers;
            }
        }

        /// <summary>
        /// Affects only later reads of AllDevices.
        /// </summary>
        public static void PID_m(int value)
        {
            pid_m = value;
        }
    }
}
