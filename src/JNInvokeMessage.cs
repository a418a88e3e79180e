/*
 * Request that names a target and carries keyed parameters, serialized to JSON with Json.NET for
 * the client to send.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obnora.JNInterface
{
    public class JNInvokeMessage
    {
        public String targetName { get; set; }

        public Dictionary<String, Object> parameters;

        public JNInvokeMessage(String targetName)
        {
            this.targetName = targetName;
        }

        /// <summary>
        /// Creates the dictionary on first use under a lock on the instance, overwrites an existing
        /// key, and returns this so calls can be chained.
        /// </summary>
        public JNInvokeMessage setParam(String key, Object value)
        {
            lock (this)
            {
                if (parameters == null)
                {
                    parameters = new Dictionary<string, object>();
                }
                

            }
            parameters[key] = value;
            return this;
        }

        /// <summary>
        /// Null comes back both for a missing key and for a stored null.
        /// </summary>
        public Object getParam(String key)
        {
            if (parameters == null)
                return null;
            Object value;
            if (parameters.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        public String toJson()
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            return json;
        }

        public byte[] toBytes()
        {
            var json=this.toJson();
            var bytes=Encoding.UTF8.GetBytes(json);
            return bytes;
        }
    }
}
