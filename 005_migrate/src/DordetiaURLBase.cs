/*
 * Holds a lazily created single instance together with two string dictionaries and a lock object.
 * All four are created together on the first access to Instance, and until then the static fields
 * are null.
 */
using System;
using System.Collections.Generic;

namespace migrate
{
    internal class DordetiaURLBase
    {
        private DordetiaURLBase()
        {
        }

        private static DordetiaURLBase urlbase;
        public static DordetiaURLBase Instance
        {
            get
            {
                if (urlbase == null)
                {
                    urlbase = new DordetiaURLBase();
                    docaburlbaselist = new Dictionary<string, string>();
                    userapiurlbaselist = new Dictionary<string, string>();
                    lockobj = new Object();
                }
                return urlbase;
            }
        }

        private static Dictionary<string, string> docaburlbaselist;
        private static Dictionary<string, string> userapiurlbaselist;
        private static Object lockobj;
    }
}
