/*
 * Exception holding a numeric code, an error tip and a data string; ToString prints all three,
 * while the base Message keeps its default because no message is passed to the base constructor.
 */
using System;

namespace kabala.sdk
{
    public class KabalaException : Exception
    {
        public int code { get; private set; }

        public string errtip { get; private set; }

        public string data { get; private set; }

        public override string ToString()
        {
            return "code:" + code + ";errtip:" + errtip + ";data:" + data;
        }

        public KabalaException(int code, string errtip, string data)
        {
            this.code = code;
            if(errtip != null)
            {
                this.errtip = errtip;
            }
            if (data != null)
            {
                this.data = data;
            }
        }


    }
}
