/*
 * Reply to an invoke, holding ok and value on success or error text otherwise; Json.NET serializes
 * it for sending back.
 */
using System;
using System.Text;

namespace Obnora.JNInterface
{
    public class JNReturnMessage
    {
        public bool ok { get; set; }

        public String error { get; set; }
        /// <summary>
        /// After deserialization, a JSON object or array here arrives as a Json.NET token, not as
        /// the handler's original type.
        /// </summary>
        public Object value { get; set; }
        public JNReturnMessage()
        {

        }

        public JNReturnMessage(bool ok, object value)
        {
            this.ok = ok;
            this.value = value;
        }

        public JNReturnMessage(String error)
        {
            this.error = error;
            this.ok = false;
        }



        public String toJson()
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            return json;
        }

        public byte[] toBytes()
        {
            var json = this.toJson();
            var bytes = Encoding.UTF8.GetBytes(json);
            return bytes;
        }

    }
}
