/*
 * Requires implementers to return their own JSON text from json().
 */
using System.Security.Cryptography;
using IxriLin;
using IxriLin.Cube;
using System.Web;
using System.Dynamic;
using IxriLin.Caching;

namespace IxriLin {
	public interface IVISUALJSON {
		string json();
	}
}
