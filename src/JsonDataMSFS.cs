/*
 * Holds one lazily created, shared list of 22 ints, serialized with its Value property as the
 * device frame.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenneRia
{
    public class JsonDataMSFS
    {
        public static JsonDataMSFS Instance
        {
            get { return _instance.Value; }
        }
        public List<int> Value { get; set; }

        private static readonly Lazy<JsonDataMSFS> _instance = new Lazy<JsonDataMSFS>(() => new JsonDataMSFS());

        private JsonDataMSFS()
        {
            // Starts as 22 zeros, so indexes 0 to 21 can be written.
            Value = new List<int>(new int[22]);
        }
    }
}
