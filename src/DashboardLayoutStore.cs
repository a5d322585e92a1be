/*
 * Stores one JSON dashboard layout per signed-in user and limits its contents to widget ids that
 * user may see. Allowed builds that id list from a catalog file, a routes file and the boot data.
 * Load, Save and Reset all pass layouts through Clean, so what is stored or returned carries
 * schema 1 and only allowed ids.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

sealed class DashboardLayoutStore
{
	readonly string root;
	readonly JavaScriptSerializer json = new JavaScriptSerializer();
	internal DashboardLayoutStore(string folder) { root = Path.GetFullPath(folder); }

	internal static string[] Allowed(Dictionary<string, object> boot, string catalogFile, string routesFile)
	{
		var json = new JavaScriptSerializer();
		var routes = DesktopPolicy.Object(json.DeserializeObject(File.ReadAllText(routesFile)));
		var preferences = DesktopPolicy.Object(DesktopPolicy.Get(boot, "preferences"));
		var theme = DesktopPolicy.Object(DesktopPolicy.Get(boot, "theme"));
		// Compares only the path, dropping the query and fragment. A path equal to "/p/" plus a
		// route value becomes that route's key, with the query and fragment kept. For example,
		// route k→x turns "/p/x?a#b" into "k?a#b".
		Func<string, string> canonical = href => { var h = href.Split('#'); var p = h[0].Split('?')[0]; var o = h[0].Contains("?") ? h[0].Substring(h[0].IndexOf('?')) : ""; var f = h.Length > 1 ? "#" + h[1] : ""; foreach (var r in routes) if (p == "/p/" + r.Value) return r.Key + o + f; return p + o + f; };
		var menus = new HashSet<string>(
			(DesktopPolicy.Get(preferences, "menus") as object[] ?? new object[0]).Select(DesktopPolicy.Object).Select(m => canonical(DesktopPolicy.String(m, "href"))),
			StringComparer.Ordinal);
		// A catalog entry is kept when it is not flagged admin, or the theme flags admin, and one
		// of its routes equals a canonical menu href.
		return ((object[])json.DeserializeObject(File.ReadAllText(catalogFile))).Select(DesktopPolicy.Object)
			.Where(c => (!Equals(DesktopPolicy.Get(c, "admin"), true) || Equals(DesktopPolicy.Get(theme, "admin"), true))
				&& ((object[])c["routes"]).Any(r => menus.Contains(Convert.ToString(r))))
			.Select(c => DesktopPolicy.String(c, "id")).ToArray();
	}

	static string[] Filter(object value, string[] allowed)
	{
		var set = new HashSet<string>(allowed, StringComparer.Ordinal);
		// Drops ids outside the allowed set and repeated ids, keeping first-seen order, and caps
		// the result at 64.
		return (value as object[] ?? new object[0]).Select(Convert.ToString).Where(set.Contains).Distinct().Take(64).ToArray();
	}
	internal object Clean(Dictionary<string, object> v, string[] allowed) { return new { schema = 1, order = Filter(DesktopPolicy.Get(v, "order"), allowed), hidden = Filter(DesktopPolicy.Get(v, "hidden"), allowed) }; }
	string FileFor(string actor)
	{
		// Private layouts are per user. There is deliberately no shared fallback: if the
		// principal cannot be resolved, the caller receives an explicit rejection rather than
		// reading or writing a common configuration file for every local operator.
		if (string.IsNullOrEmpty(actor)) throw new InvalidOperationException("Sign in required");
		// The file name is derived through DesktopPolicy.Hash, so the raw actor string is not used
		// as a path segment.
		return Path.Combine(root, DesktopPolicy.Hash(actor) + ".json");
	}
	internal object Load(string actor, string[] allowed)
	{
		// A missing file, a file over 8192 bytes, a schema other than "1", or any exception,
		// including the sign-in rejection, all yield an empty cleaned layout.
		try { var file = FileFor(actor); if (!File.Exists(file) || new FileInfo(file).Length > 8192) return Clean(new Dictionary<string, object>(), allowed); var v = DesktopPolicy.Object(json.DeserializeObject(File.ReadAllText(file))); return DesktopPolicy.String(v, "schema") != "1" ? Clean(new Dictionary<string, object>(), allowed) : Clean(v, allowed); }
		catch { return Clean(new Dictionary<string, object>(), allowed); }
	}
	internal object Save(string actor, Dictionary<string, object> value, string[] allowed)
	{
		var file = FileFor(actor);
		var clean = Clean(value, allowed);
		Directory.CreateDirectory(root);
		// The text is written to a ".new" file first, so the existing layout is replaced only
		// after the full text has been written.
		var tmp = file + ".new";
		File.WriteAllText(tmp, json.Serialize(clean));
		if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
		return clean;
	}
	/// <summary>
	/// Clean turns the empty dictionary into empty order and hidden lists.
	/// </summary>
	internal object Reset(string actor, string[] allowed) { return Save(actor, new Dictionary<string, object>(), allowed); }
}
