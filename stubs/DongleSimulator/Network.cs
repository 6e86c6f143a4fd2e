// Part of the dongle stand-in: the simulated dongle's settings and the nodes of the small ZigBee
// network around it, read from a plain text file (see network.txt beside this file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DongleSimulator
{
    public enum NodeType
    {
        Router,
        EndDevice
    }

    /// <summary>
    /// One simulated node; its fields are the state that the dongle's replies are computed from.
    /// </summary>
    public class Node
    {
        public ulong Ieee;
        public ushort Nwk;
        public NodeType Type = NodeType.Router;
        /// <summary>Extended PAN id of the network the node is in; 0 when it is in none.</summary>
        public ulong Pan;
        /// <summary>IEEE address of the router the node hangs off; 0 for the dongle itself.</summary>
        public ulong Parent;
        /// <summary>Whether the dongle can hear the node (an inter-PAN scan finds it).</summary>
        public bool InRange = true;
        /// <summary>Listed in its parent's neighbour table without its IEEE address.</summary>
        public bool NoIeee;
        /// <summary>Answers no ZCL frame at all.</summary>
        public bool Silent;
        /// <summary>Its link button is pressed: it links while a button link runs.</summary>
        public bool Button;
        public byte Endpoint = 11;
        public ushort ControlArea;
        public ushort Heartbeat;
        public ushort Configuration;
        public ushort ControlZone;
        public ushort Multiway;
        public HashSet<ushort> Groups = new HashSet<ushort>();
        public List<ushort> AreaList = new List<ushort>();
        public uint Capabilities;
        public string Model = "";
        public string SwBuild = "";
        /// <summary>Memory banks by 16-bit bank number; null when the node has none.</summary>
        public Dictionary<ushort, byte[]> Memory;

        /// <summary>Identify time last asked of the node (in seconds as sent), or null.</summary>
        public ushort? IdentifyTime;
        public int Restarts;

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "node 0x{0:X16} nwk 0x{1:X4} {2} pan 0x{3:X16}", Ieee, Nwk, Type, Pan);
        }
    }

    /// <summary>
    /// The dongle's own settings and the nodes around it.
    /// </summary>
    public class Network
    {
        public ulong DongleIeee = 0x00178801000000D0;
        public string Version = "4.1.3";
        /// <summary>Networks in the air besides the nodes' own (extended PAN id to PAN id).</summary>
        public Dictionary<ulong, ushort> Networks = new Dictionary<ulong, ushort>();
        public List<Node> Nodes = new List<Node>();

        public Node Find(ulong ieee)
        {
            return Nodes.FirstOrDefault(n => n.Ieee == ieee);
        }

        public IEnumerable<Node> InNetwork(ulong pan)
        {
            return Nodes.Where(n => pan != 0 && n.Pan == pan);
        }

        public static Network Load(string path)
        {
            using (var reader = new StreamReader(path))
            {
                return Load(reader);
            }
        }

        /// <summary>
        /// Reads lines of the form "kind key=value ...": "dongle", "network" or "node"; '#' starts a
        /// comment. Numbers are decimal or 0x-hex; lists are comma separated.
        /// </summary>
        public static Network Load(TextReader reader)
        {
            var network = new Network();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int hash = line.IndexOf('#');
                string[] words = (hash >= 0 ? line.Substring(0, hash) : line).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                var values = new Dictionary<string, string>();
                foreach (string word in words.Skip(1))
                {
                    int eq = word.IndexOf('=');
                    if (eq <= 0)
                    {
                        throw new FormatException("Expected key=value: " + word);
                    }
                    values[word.Substring(0, eq)] = word.Substring(eq + 1);
                }
                switch (words[0])
                {
                    case "dongle":
                        foreach (var pair in values)
                        {
                            if (pair.Key == "ieee") network.DongleIeee = Number(pair.Value);
                            else if (pair.Key == "version") network.Version = pair.Value;
                            else throw new FormatException("Unknown dongle key: " + pair.Key);
                        }
                        break;
                    case "network":
                        network.Networks[Number(values["pan"])] = (ushort)Number(values["panid"]);
                        break;
                    case "node":
                        network.Nodes.Add(ReadNode(values));
                        break;
                    default:
                        throw new FormatException("Unknown line: " + line);
                }
            }
            return network;
        }

        static Node ReadNode(Dictionary<string, string> values)
        {
            var node = new Node();
            foreach (var pair in values)
            {
                string v = pair.Value;
                switch (pair.Key)
                {
                    case "ieee": node.Ieee = Number(v); break;
                    case "nwk": node.Nwk = (ushort)Number(v); break;
                    case "type": node.Type = v == "enddevice" ? NodeType.EndDevice : NodeType.Router; break;
                    case "pan": node.Pan = Number(v); break;
                    case "parent": node.Parent = Number(v); break;
                    case "range": node.InRange = Number(v) != 0; break;
                    case "noieee": node.NoIeee = Number(v) != 0; break;
                    case "silent": node.Silent = Number(v) != 0; break;
                    case "button": node.Button = Number(v) != 0; break;
                    case "ep": node.Endpoint = (byte)Number(v); break;
                    case "area": node.ControlArea = (ushort)Number(v); break;
                    case "heartbeat": node.Heartbeat = (ushort)Number(v); break;
                    case "config": node.Configuration = (ushort)Number(v); break;
                    case "zone": node.ControlZone = (ushort)Number(v); break;
                    case "multiway": node.Multiway = (ushort)Number(v); break;
                    case "groups": node.Groups.UnionWith(v.Split(',').Select(s => (ushort)Number(s))); break;
                    case "arealist": node.AreaList.AddRange(v.Split(',').Select(s => (ushort)Number(s))); break;
                    case "capabilities": node.Capabilities = (uint)Number(v); break;
                    case "model": node.Model = v; break;
                    case "swbuild": node.SwBuild = v; break;
                    case "memory": node.Memory = Number(v) != 0 ? new Dictionary<ushort, byte[]>() : null; break;
                    default: throw new FormatException("Unknown node key: " + pair.Key);
                }
            }
            return node;
        }

        public static ulong Number(string text)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return ulong.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
