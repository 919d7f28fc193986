// The start. It does the engine's part and no more: creates the two scripts, sets tcpserver's
// serialized field `mode` from the first argument (tcp or udp) as a scene would, sends Start, then
// reads standard input a frame a line, the line's words naming the keys held in that frame.
using System;
using System.Collections.Generic;
using System.Reflection;
using SignalkServer.Server;
using UnityEngine;

var keys = new tcpserver();
var serial = new SimpleSerialServer();
typeof(tcpserver).GetField("mode", BindingFlags.Instance | BindingFlags.NonPublic)
    .SetValue(keys, Enum.Parse<TransmissionMode>(args[0]));
keys.SendMessage("Start");
serial.SendMessage("Start");

string line;
while ((line = Console.ReadLine()) != null)
{
    var held = new List<KeyCode>();
    foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        // A word that names no KeyCode, a number among them, is passed over.
        if (Enum.TryParse(word, true, out KeyCode key) && key.ToString().Equals(word, StringComparison.OrdinalIgnoreCase))
        {
            held.Add(key);
        }
    }
    Input.BeginFrame(held.ToArray());
    keys.SendMessage("Update");
}

// The end of input quits, as a player does; a thread still blocked in Receive ends with the process.
keys.SendMessage("OnApplicationQuit");
serial.Stop();
Environment.Exit(0);
