/*
 * A plain pair linking a file extension to a content-type string.
 */
using System;
namespace MacWebDAVProxy
{
    public class ContentType
    {
        public String Extension;
        public String Type;
    }
}
