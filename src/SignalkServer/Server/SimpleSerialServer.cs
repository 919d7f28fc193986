/*
 * Watches the machine's serial ports and opens each one it finds. Start launches a scan thread
 * that, every two seconds while scanActive holds, lists port names, opens any not already in
 * openPorts at 9600 baud, and starts one reader thread per opened port. Each reader logs incoming
 * lines and drops its port after a third line not beginning with 'A' or after a failed read,
 * removing it from openPorts so a later scan can reopen it. Stop clears both flags and closes the
 * ports still listed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using System.IO.Ports;

namespace SignalkServer.Server
{
    public class SimpleSerialServer : MonoBehaviour
    {
        /// <summary>
        /// Each reader thread checks this only at the top of its loop, so clearing it stops a
        /// reader once its pending ReadLine returns or throws.
        /// </summary>
        private bool control;
        private List<SerialPort> openPorts;
        /// <summary>
        /// Checked once per scan pass, so after Stop the scan thread may finish its current pass
        /// and sleep up to two seconds before exiting.
        /// </summary>
        private bool scanActive;

        public void Start()
        {
            scanActive = true;
            openPorts = new List<SerialPort>();
            control = true;

            Thread t = new Thread(ScanComPorts);
            t.Start();
        }

        public void Stop()
        {
            scanActive = false;
            control = false;

            // The scan and reader threads share the list, so each use of it takes its lock.
            lock (openPorts) foreach (SerialPort port in openPorts)
            {
                try {
                    if (port != null && port.IsOpen)
                    {
                        port.Close();
                        port.Dispose();
                    }
                } catch (Exception e) {
                    Debug.Log(e.ToString());
                }

            }
        }

        private void ScanComPorts()
        {
            while (scanActive)
            {
                string[] ports = SerialPort.GetPortNames();
                if (ports.Length > 0)
                {
                    foreach (var port in ports)
                    {
                        try
                        {
                            SerialPort comPort;
                            // Ports are matched by name, so a port stays open only once until its
                            // reader removes it from the list.
                            lock (openPorts) comPort = openPorts.Find(x => x.PortName == port);
                            if (comPort == null)
                            {
                                var serial = new SerialPort(port, 9600);
                                // The 5000 ms timeout makes ReadLine throw on a silent port, which
                                // the reader's catch then treats like a lost device.
                                serial.ReadTimeout = 5000;
                                serial.Open();
                                lock (openPorts) openPorts.Add(serial);
                                Thread t = new Thread(() => CheckComPort(serial));
                                t.Start();
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.Log(ex.ToString());
                        }
                    }
                }
                Thread.Sleep(2000);
            }
        }

        private void CheckComPort(SerialPort port)
        {
            int count = 0;
            try
            {
                // Lines starting with 'A' never reset count, so the port closes on the third
                // non-'A' line in total: lines B, A, C, A, D close it at D.
                while (control && count < 3)
                {
                    var line = port.ReadLine();
                    Debug.Log("Read from COM: " + line);
    
                    if (line.StartsWith('A')) {
                        Debug.Log("Read from COM: " + line);
                    } else {
    					count++;
    					if (count == 3) {
    						port.Close();
    						port.Dispose();
    						lock (openPorts) openPorts.Remove(port);
    					}
    				}
                }
            }
            // A timeout, or any other failed read such as an unplugged device's, closes and removes
            // the port, so the next scan opens it again.
            catch (Exception e)
            {
                Debug.Log(e.GetType() + " Closed " + port.PortName);
                try
                {
                    port.Close();
                }
                catch (Exception ex)
                {
                    Debug.Log(ex.ToString());
                }
                finally
                {
                    lock (openPorts) openPorts.Remove(port);
                }
            }
        }



    }
}
