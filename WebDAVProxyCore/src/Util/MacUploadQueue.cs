/*
 * Keeps a set of paths compared without regard to case: every add, lookup and removal lowercases
 * the path first. Adding the same path twice has no effect, and removing an absent path does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebDAVProxyCore.Util
{
    public class MacUploadQueue
    {
        private HashSet<string> hsPath = new HashSet<string>();

        public void Enqueue(string path)
        {
            hsPath.Add(path.ToLower());
        }

        public bool IsInQueue(string path)
        {
            return hsPath.Contains(path.ToLower());
        }

        public void Remove(string path)
        {
            hsPath.Remove(path.ToLower());
        }
    }
}
