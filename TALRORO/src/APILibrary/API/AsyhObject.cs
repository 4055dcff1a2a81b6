/*
 * Bundles a WebRequest, an EventWaitHandle and a Result with a Description; it holds no logic.
 */
using System;
using System.Net;
using System.Threading;

namespace TALRORO.APILibrary.API
{
    class AsyhObject
    {
        public WebRequest webRequest { get; set; }
        public EventWaitHandle wait { get; set; }

        public Boolean Result { get; set; }
        public String Description { get; set; }
    }
}
