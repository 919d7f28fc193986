/*
 * Turns key presses and releases into short text commands and sends them to one remote peer over
 * TCP or UDP, chosen by the serialized mode field. Start runs SetupServer on a background thread:
 * in TCP mode it listens on port 13000 and keeps the latest client's stream, and in UDP mode it
 * waits for one datagram on port 25000 and then targets the sender's address on port 13000. Update
 * runs each frame, rebuilding the command list and handing it to SendInput, which sends nothing
 * until the setup thread sets its ready flag.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Net.Sockets;
using System.Net; 
using System.IO;
using System.Threading;

/// <summary>
/// Picks the transport in both SetupServer and SendInput; since mode is serialized it is set in the
/// inspector.
/// </summary>
public enum TransmissionMode {
    tcp,
    udp
}

public class tcpserver : MonoBehaviour {
    [SerializeField]
    private TransmissionMode mode;

    private Thread setupThread;
    private TcpListener server = null;
    private int port;
    private IPAddress localAddr;
    private NetworkStream stream;
    private StreamWriter sw;
    private UdpClient udpServer;
    private UdpClient udpListener;
    /// <summary>
    /// Set by the setup thread once the first client connects and read by SendInput on the main
    /// thread; until then TCP commands are dropped.
    /// </summary>
    private bool tcpListenRdy;
    /// <summary>
    /// Starts as a wildcard endpoint that Receive overwrites with the first datagram's sender; its
    /// port is then replaced by 13000.
    /// </summary>
    private IPEndPoint remoteIpEndPoint = null;
    /// <summary>
    /// Holds only the current frame's commands, since Update clears it at the start of every frame.
    /// </summary>
    private List<string> commands;
    private bool udpServerOn;

    private void Start(){
        commands = new List<string>();
        setupThread = new Thread(SetupServer);
        setupThread.Start();
    }

    private void Update() {
        this.commands.Clear();
        // Press checks are skipped when Input.anyKeyDown is false; release checks are not gated,
        // because anyKeyDown reports only keys pressed this frame.
        if(Input.anyKeyDown) {
            // Each command is pressed/ or released/ plus a key name; pressing W and releasing Q in
            // one frame yields pressed/w then released/q.
            if(Input.GetKeyDown(KeyCode.Q)) this.commands.Add("pressed/q");
            if(Input.GetKeyDown(KeyCode.E)) this.commands.Add("pressed/e");
            if(Input.GetKeyDown(KeyCode.Space)) this.commands.Add("pressed/space");
            if(Input.GetKeyDown(KeyCode.W)) this.commands.Add("pressed/w");
            if(Input.GetKeyDown(KeyCode.A)) this.commands.Add("pressed/a");
            if(Input.GetKeyDown(KeyCode.S)) this.commands.Add("pressed/s");
            if(Input.GetKeyDown(KeyCode.D)) this.commands.Add("pressed/d");
            if(Input.GetKeyDown(KeyCode.H)) this.commands.Add("pressed/h");
            if(Input.GetKeyDown(KeyCode.K)) this.commands.Add("pressed/k");
            if(Input.GetKeyDown(KeyCode.Z)) this.commands.Add("pressed/z");
            if(Input.GetKeyDown(KeyCode.UpArrow)) this.commands.Add("pressed/up");
            if(Input.GetKeyDown(KeyCode.DownArrow)) this.commands.Add("pressed/down");
            if(Input.GetKeyDown(KeyCode.LeftArrow)) this.commands.Add("pressed/left");
            if(Input.GetKeyDown(KeyCode.RightArrow)) this.commands.Add("pressed/right");
        }

        if(Input.GetKeyUp(KeyCode.Q)) this.commands.Add("released/q");
        if(Input.GetKeyUp(KeyCode.E)) this.commands.Add("released/e");
        if(Input.GetKeyUp(KeyCode.Space)) this.commands.Add("released/space");
        if(Input.GetKeyUp(KeyCode.W)) this.commands.Add("released/w");
        if(Input.GetKeyUp(KeyCode.A)) this.commands.Add("released/a");
        if(Input.GetKeyUp(KeyCode.S)) this.commands.Add("released/s");
        if(Input.GetKeyUp(KeyCode.D)) this.commands.Add("released/d");
        if(Input.GetKeyUp(KeyCode.H)) this.commands.Add("released/h");
        if(Input.GetKeyUp(KeyCode.K)) this.commands.Add("released/k");
        if(Input.GetKeyUp(KeyCode.Z)) this.commands.Add("released/z");
        if(Input.GetKeyUp(KeyCode.UpArrow)) this.commands.Add("released/up");
        if(Input.GetKeyUp(KeyCode.DownArrow)) this.commands.Add("released/down");
        if(Input.GetKeyUp(KeyCode.LeftArrow)) this.commands.Add("released/left");
        if(Input.GetKeyUp(KeyCode.RightArrow)) this.commands.Add("released/right");
        if (this.commands.Count > 0) {
            this.SendInput();
        }
    }

    private void SendInput() {
        if (this.mode == TransmissionMode.tcp) {
            if(tcpListenRdy) {
                foreach (string command in this.commands) {
                    Debug.Log("Send " + command);
                    // WriteLine ends each command with a newline, and the AutoFlush set in
                    // SetupServer pushes it to the socket at once.
                    sw.WriteLine(command);
                }
            }
        } else {
            if(this.udpServerOn) {
                foreach (string command in this.commands) {
                    // UDP sends one ASCII datagram per command with no line terminator, so the
                    // receiver separates commands by datagram rather than by newline.
                    Byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(command);
                    udpServer.Send(sendBytes, sendBytes.Length, remoteIpEndPoint);
                    Debug.Log("Send " + command + " to " + remoteIpEndPoint.Address + " " + remoteIpEndPoint.Port);
                }
            }
        }
    }

    private void SetupServer(){  
        if (this.mode == TransmissionMode.tcp) {
            Debug.Log("entramos en setupServer");
            server = null;
            try
            {
                Debug.Log("dentro del try");
                port = 13000;
                server = new TcpListener(System.Net.IPAddress.Any, port);
                server.Start();
                // The loop keeps accepting clients, and each new client closes and replaces stream and
                // sw, so commands go only to the most recent connection.
                while (true)
                {
                    Debug.Log("Waiting for a connection... ");
                    TcpClient client = server.AcceptTcpClient();
                    // NoDelay turns off Nagle's algorithm so each small command line goes out
                    // without waiting to be batched with the next.
                    client.NoDelay = true; 
                    Debug.Log("Connected!");
                    if(stream != null) stream.Close();
                    stream = client.GetStream();
                    sw = new StreamWriter(stream);
                    sw.AutoFlush = true;
                    tcpListenRdy = true;
                }
            }
            catch (SocketException e)
            {
                Debug.Log("dentro del catch");
                Debug.Log("SocketException: {" + e + "}");
            }
            finally
            {
                Debug.Log("dentro del finally");
                // The accept loop only ends through an exception, such as the SocketException
                // AcceptTcpClient throws once OnApplicationQuit stops the listener, so this runs
                // then.
                server.Stop(); 
            }
        } else {
            udpListener = new UdpClient(25000);
            remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
            // Blocks this thread until any datagram reaches port 25000; its contents are ignored
            // and only the sender's address is kept.
            udpListener.Receive(ref remoteIpEndPoint);
            remoteIpEndPoint.Port = 13000;
            udpServer = new UdpClient();
            // Set last so SendInput sees the flag only after udpServer and remoteIpEndPoint both
            // exist.
            udpServerOn = true;
        }  
    }
    
    //Tambien si la aplicacion se cierra hay que cerrar el servidor
    
    private void OnApplicationQuit()  
    {
        if(server != null) {
            // Stopping the listener makes the blocked AcceptTcpClient on the setup thread throw,
            // which ends its loop.
            server.Stop(); 
        }
        if(udpServer != null) {
            Debug.Log("closing udp");
            udpListener.Close();
            udpServer.Close();
        }
    }
}
