/*
 * Finds, opens and talks to a serial device through System.IO.Ports using a line-based request and
 * reply. A port is chosen in one of three ways: from a Windows registry entry (Init), by sending
 * "getMac:" to each port until the reply matches a given string (InitByMacAddress), or by name
 * (InitByComPortName). getMacs probes every port with a separate temporary SerialPort and collects
 * the replies. The ComPort field holds the open connection, and every WriteAndRead or
 * WriteAndReadPort call overwrites rxResult, getMacs included. Dispose sets ComPort back to null,
 * so a later Init can pick a port again.
 */
using System;
using System.IO.Ports;
using Microsoft.Win32;

namespace PDSerialPort
{
  public class PDSerialPort
  {
    public SerialPort ComPort;
    public string ComPort_Name = "";
    public string MacAddress = "";
    public int ComPort_BaudRate = 115200;
    public int ComPort_ReadTimeOut = 500;
    public int ComPort_WriteTimeOut = 500;
    public string message_getMacs = "";
    public string rxResult = "";

    public PDSerialPort()
    {
      // Affects only the thread that constructs the object, so culture-sensitive calls such as
      // ToLower behave the same way on that thread only.
      System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
    }

    public void Init()
    {
      MacAddress = "";
      // When ComPort is already set, Init does nothing, even if that port is closed; call Dispose
      // first to choose a port again.
      if (ComPort == null)
      {
        if (!GetComportName().Equals("NA"))
        {
          ComPort = new SerialPort(ComPort_Name, ComPort_BaudRate);
          ComPort.ReadTimeout = ComPort_ReadTimeOut;
          ComPort.WriteTimeout = ComPort_WriteTimeOut;

          if (!ComPort.IsOpen)
          {
            try
            {
              // Only UnauthorizedAccessException is rethrown as a new exception with the same
              // message; other Open failures propagate unchanged.
              ComPort.Open();
              Flush();
            }
            catch (UnauthorizedAccessException e)
            {
              throw new UnauthorizedAccessException(e.Message);
            }
          }
        }
        else
        {
          throw new Exception("No device found.");
        }
      }
    }

    public string GetComportName()
    {
      try
      {
        // "NA" means no port was found. It is also returned on non-Windows platforms and when any
        // registry step throws, for example when a missing PortName value makes ToString throw.
        ComPort_Name = "NA";

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
          RegistryKey picoKey;
          string pathRef = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_0403+PID_6014+PD-ControlA\0000\Device Parameters";

          // Tries the 64-bit registry view first and falls back to the 32-bit view when the key is
          // not found there. Each key is closed once it has been read.
          RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
          picoKey = baseKey.OpenSubKey(pathRef, false);
          baseKey.Close();
          if (picoKey == null)
          {
            baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            picoKey = baseKey.OpenSubKey(pathRef, false);
            baseKey.Close();
          }

          if (picoKey != null)
          {
            ComPort_Name = picoKey.GetValue("PortName").ToString();
            picoKey.Close();
          }
        }
      }
      catch
      {
        ComPort_Name = "NA";
      }

      return ComPort_Name;
    }

    public void InitByMacAddress(string mac)
    {
      string[] ports = getPortNames();
      if (ports.Length == 0)
      {
        throw new Exception("No device available.");
      }

      bool _fExceptionMatch = true;

      for (int i = 0; i < ports.Length; i++)
      {
        // Every port in turn is opened and sent a command; the last port tried stays open only
        // when its reply matches. A port that cannot be opened or does not answer is skipped.
        try
        {
          InitByComPortName(ports[i]);
          WriteAndRead("getMac:");
        }
        catch (Exception)
        {
          rxResult = "";
        }
        // The comparison ignores case. Because rxResult is cleared when opening or reading fails,
        // a port that does not answer cannot match a non-empty mac.
        if (rxResult.ToLower().Equals(mac.ToLower()))
        {
          ComPort_Name = ComPort.PortName;
          _fExceptionMatch = false;
          break;
        }

        // Non-matching ports are closed, but ComPort keeps referring to the last one tried.
        if (ComPort != null && ComPort.IsOpen)
        {
          ComPort.Close();
        }
      }

      if (_fExceptionMatch)
      {
        throw new Exception("No matching device available.");
      }

      // Set only after a match; every failure path throws before reaching this line.
      MacAddress = mac;
    }

    public string[] getMacs()
    {
      message_getMacs = "";
      string[] ports = getPortNames();
      // Sized to the port count and filled from the front by _cnt, then trimmed to _cnt entries at
      // the end.
      string[] allNets = new string[ports.Length];
      int _cnt = 0;
      SerialPort _sp = null;

      for (int i = 0; i < ports.Length; i++)
      {
        allNets[i] = "";
      }

      for (int i = 0; i < ports.Length; i++)//each port
      {
        try
        {
          if (_sp != null && _sp.IsOpen)
          {
            _sp.Close();
          }

          _sp = new SerialPort(ports[i], ComPort_BaudRate);
          _sp.ReadTimeout = ComPort_ReadTimeOut;
          _sp.WriteTimeout = ComPort_WriteTimeOut;
          if (!_sp.IsOpen)
          {
            _sp.Open();
            FlushPort(ref _sp);

            WriteAndReadPort(ref _sp, "getMac:");
            // Counts only replies starting with this prefix, ignoring case. For example, with
            // COM3, COM4 and COM5 where only COM4 gives such a reply, _cnt becomes 1 and a
            // one-element array is returned.
            if (rxResult.ToLower().StartsWith("b8-27-eb"))
            {
              allNets[_cnt] = rxResult;
              _cnt++;
            }

            if (_sp.IsOpen) {  _sp.Close(); }
          }
          else
          {
            // A port that already reports open is left alone and not probed.
            _sp = null;
          }
        }
        catch (Exception e)
        {
          // Only the most recent error message is kept; errors on earlier ports are overwritten.
          message_getMacs = "in getMacs: " + e.Message;
        }
      }

      if (_sp != null && _sp.IsOpen)
      {
        _sp.Close();
      }

      if (_cnt > 0)
      {
        string[] _allDevs = new string[_cnt];

        for (int i = 0; i < _cnt; i++)
        {
          _allDevs[i] = allNets[i];
        }

        return _allDevs;
      }

      // When nothing matches, the method returns a single empty string rather than an empty array,
      // so callers must check for that.
      return new string[] { "" };
    }

    public void InitByComPortName(string portName)
    {
      // The name is recorded before Open, so it stays set even if opening fails.
      ComPort_Name = portName;
      if (ComPort != null && ComPort.IsOpen)
      {
        ComPort.Close();
      }

      ComPort = new SerialPort(ComPort_Name, ComPort_BaudRate);
      ComPort.ReadTimeout = ComPort_ReadTimeOut;
      ComPort.WriteTimeout = ComPort_WriteTimeOut;
      if (!ComPort.IsOpen)
      {
        try
        {
          ComPort.Open();
          Flush();
        }
        catch (UnauthorizedAccessException e)
        {
          throw new UnauthorizedAccessException(e.Message);
        }
      }
    }

    public void Dispose()
    {
      DisposePort(ref ComPort);
    }

    public void DisposePort(ref SerialPort tmpPort)
    {
      if (tmpPort != null)
      {
        if (tmpPort.IsOpen)
        {
          tmpPort.Close();
        }

        tmpPort.Dispose();
        // Because the parameter is ref, this clears the caller's variable, for example ComPort.
        tmpPort = null;
      }
    }

    public string[] getPortNames()
    {
      return SerialPort.GetPortNames();
    }

    public void Flush()
    {
      FlushPort(ref ComPort);
    }

    public void FlushPort(ref SerialPort tmpPort)
    {
      if (tmpPort != null)
      {
        if (tmpPort.IsOpen)
        {
          int oldReadTimeout = tmpPort.ReadTimeout;
          string _mess = "";

          // Each ReadLine waits at most about 10 ms. The ten rounds of ReadExisting plus ReadLine
          // discard stale input, the expected timeouts are swallowed, and the original timeout is
          // restored afterwards.
          tmpPort.ReadTimeout = 10;

          for (int i = 0; i < 10; i++)
          {
            try
            {
              tmpPort.ReadExisting();
              tmpPort.ReadLine();
            }
            catch (Exception ex)
            {
              _mess += ex.Message + "\n";
            }
          }

          tmpPort.ReadTimeout = oldReadTimeout;
        }
      }
    }

    public string WriteAndRead(string command)
    {
      rxResult = "";
      if (ComPort != null)
      {
        if (ComPort.IsOpen)
        {
          ComPort.WriteLine(command);

          int cnt = 0;
          // Waits at most 5 × 5 ms for the output buffer to drain, then continues regardless.
          while (ComPort.BytesToWrite > 0 && cnt < 5)
          {
            System.Threading.Thread.Sleep(5);
            cnt++;
          }

          // Blocks for up to ReadTimeout (500 ms by default) and throws TimeoutException if no
          // full line arrives. rxResult then stays "", and the exception reaches the caller.
          rxResult = ComPort.ReadLine();
        }
      }
      // Returns "" without sending anything when ComPort is null or closed.
      return rxResult;
    }

    /// <summary>
    /// Works the same way as WriteAndRead, but on the given port, and it still overwrites the
    /// shared rxResult.
    /// </summary>
    public string WriteAndReadPort(ref SerialPort tmpPort, string command)
    {
      rxResult = "";
      if (tmpPort != null)
      {
        if (tmpPort.IsOpen)
        {
          tmpPort.WriteLine(command);

          int cnt = 0;
          while (tmpPort.BytesToWrite > 0 && cnt < 5)
          {
            System.Threading.Thread.Sleep(5);
            cnt++;
          }

          rxResult = tmpPort.ReadLine();
        }
      }
      return rxResult;
    }
  }
}
