using System;

namespace kabala.sdk.bean
{
    public class KabalaHelper
    {
        public String ctrlsrv,tokensrv,callback; 

        /// <summary>
        /// For example, "ctrlsrv:a;tokensrv:b;callback:c;". A null field adds no text.
        /// </summary>
        public override string ToString(){
            return "ctrlsrv:" + ctrlsrv + ";tokensrv:" + tokensrv + ";callback:" + callback + ";";
        }
    }
}
