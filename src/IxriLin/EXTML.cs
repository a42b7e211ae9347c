/*
 * Builds method-call strings: every other Method overload wraps its argument in a one-element
 * object array and calls the params overload, which puts the name and a copy of the parameters
 * into an XMLTransfer and serializes it with XmlTransferSerializer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using XmlCaching;

namespace IxriLin
{
    [Serializable()]
    public class XMLTransfer
    {
        public string method_name;
        public object[] parameters;        
        
        public XMLTransfer()
        {
            method_name = string.Empty;
        }
    }

    public static class EXTML
    {
        public static string Method(string methodName, params object[] parameters)
        {
            XMLTransfer transfer = new XMLTransfer();
            transfer.method_name = methodName;
            // Clone copies only the array, so later changes to the caller's array do not reach the
            // transfer, but the objects in it are shared.
            transfer.parameters = (object[])parameters.Clone();
            StringBuilder strBuilder;
            XmlTransferSerializer.SerializeTransfer(out strBuilder, ref transfer);
            return (strBuilder.ToString());
        }

        public static string Method(string methodName, string parameter)
        {
            return Method(methodName, new object[] { parameter });
        }

        /// <summary>
        /// Sends the whole list as one parameter instead of spreading its items.
        /// </summary>
        public static string Method<TK>(string methodName, List<TK> parameter)
        {
            return Method(methodName, new object[] { parameter });
        }

        public static string Method<TK, TV>(string methodName, Dictionary<TK, TV> parameter)
        {
            return Method(methodName, new object[] { parameter });
        }

        public static string Method(string methodName, Array parameter)
        {
            return Method(methodName, new object[] { parameter });
        }        
    }
}
