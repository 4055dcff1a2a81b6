/*
 * Keeps one main encryption key plus a list of history keys. AddKey routes each EncKey by its
 * type, and MainKey and HistoryKeys read the keys back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TALRORO.APILibrary.MOD
{
    public class EncKeys
    {
        private List<EncKey> keys = new List<EncKey>();

        private string mainKey = string.Empty;
        /// <summary>
        /// The getter returns the set value if it is non-empty; otherwise it looks for a MainEncKey
        /// entry in keys, caches that entry's string, or returns empty.
        /// </summary>
        public string MainKey
        {
            get 
            {
                if(!string.IsNullOrEmpty(this.mainKey))
                {
                    return mainKey;
                }
                else
                {
                    EncKey key = keys.FirstOrDefault(a => a.KeyType == EncKeyType.MainEncKey);
                    if(key==null)
                    {
                        mainKey = string.Empty;
                    }
                    else
                    {
                        mainKey = key.key;
                    }
                    return mainKey;
                }
            }
            set
            {
                mainKey = value; 
            }
        }

        public List<string> HistoryKeys
        {
            // Builds a new list on each read, in insertion order, with duplicates included.
            get { return keys.Select(a => a.key).ToList(); }
        }

        public void AddKey(EncKey key)
        {
            
            // A null key throws here. A later MainEncKey replaces the earlier one, and any other
            // type is ignored.
            switch(key.KeyType)
            {
                case EncKeyType.MainEncKey:
                    {
                        this.MainKey = key.key;
                        break;
                    }
                case EncKeyType.History:
                    {
                        keys.Add(key);
                        break;
                    }
            }
        }

        public Func<string> RequireUserEnterEncKey { get; set; }
    }
}
