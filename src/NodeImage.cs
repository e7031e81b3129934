/*
 * Holds a named image path and its blobs, keeping only blobs made of exactly four comma-separated
 * integers, such as "0,0,64,32".
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    internal class NodeImage
    {
        public readonly bool Healthy;

        public readonly string Name;

        public readonly string Path;

        public readonly List<string> Blobs;

        public NodeImage(string name, string path, List<string> blobs)
        {
            Name = name;
            Path = path;
            Healthy = true;
            Blobs = new List<string>();
            foreach (string s in blobs)
            {
                List<string> args = Utils.DivideCommand(s, ",", false);
                // The parsed numbers are not kept. A bad blob is dropped and marks the whole image
                // unhealthy, while valid blobs are still stored.
                if (args.Count == 4 && Int32.TryParse(args[0], out int x) && Int32.TryParse(args[1], out int y) && Int32.TryParse(args[2], out int w) && Int32.TryParse(args[3], out int h))
                {
                    Blobs.Add(s);
                }
                else
                {
                    Healthy = false;
                }
            }
        }

    }
}
