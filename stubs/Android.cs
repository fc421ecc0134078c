// Stand-in for the parts of Mono.Android that NorroRel calls; activities run on the calling
// thread. Its WebView prints each page's links numbered and follows the number read from stdin.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Java.Lang
{
	public class Object { }
}

namespace Java.IO
{
	public class IOException : Exception
	{
		public IOException(string message) : base(message) { }
	}
}

namespace Android.OS
{
	public class Bundle { }
}

namespace Android.Views
{
	public class View : Java.Lang.Object { }
}

namespace Android.Content
{
	public class Context : Java.Lang.Object { }

	public class Intent : Java.Lang.Object
	{
		private readonly Dictionary<string, object> Extras = new Dictionary<string, object>();
		public readonly Type Type;

		public Intent(Context context, Type type)
		{
			Type = type;
		}

		public Intent PutExtra(string name, object value)
		{
			Extras[name] = value;
			return this;
		}

		public string GetStringExtra(string name) => Extras.GetValueOrDefault(name) as string;

		public bool GetBooleanExtra(string name, bool defaultValue) => (bool)Extras.GetValueOrDefault(name, defaultValue);
	}
}

namespace Android.App
{
	public class ActivityAttribute : Attribute { }

	public enum Result { Canceled = 0 }

	public class Activity : Android.Content.Context
	{
		private Activity Caller;
		private int RequestCode;
		public Android.Content.Intent Intent { get; private set; }

		protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }

		protected virtual void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent data) { }

		public virtual void StartActivityForResult(Android.Content.Intent intent, int requestCode)
		{
			Activity activity = (Activity)Activator.CreateInstance(intent.Type);
			activity.Intent = intent;
			activity.Caller = this;
			activity.RequestCode = requestCode;
			activity.OnCreate(null);
		}

		/// <summary>
		/// Calls the caller's OnActivityResult at once, always with Canceled and no data; Android
		/// delivers the result later, with the code and data given to SetResult.
		/// </summary>
		public void Finish() => Caller?.OnActivityResult(RequestCode, Result.Canceled, null);

		/// <summary>
		/// Runs the action at once on the calling thread; Android posts it to the UI thread when
		/// called from another thread.
		/// </summary>
		public void RunOnUiThread(Action action) => action();

		public void SetContentView(Android.Views.View view) { }
	}
}

namespace Android.Webkit
{
	public class WebViewClient : Java.Lang.Object
	{
		public virtual void OnPageFinished(WebView view, string url) { }
	}

	public class WebView : Android.Views.View
	{
		private static readonly HttpClient Http = new HttpClient();
		private WebViewClient Client = new WebViewClient();

		public WebView(Android.Content.Context context) { }

		public void SetWebViewClient(WebViewClient client) => Client = client;

		public void LoadUrl(string url)
		{
			while (true)
			{
				HttpResponseMessage page = Http.GetAsync(url).Result;
				url = page.RequestMessage.RequestUri.ToString();
				Client.OnPageFinished(this, url);
				MatchCollection links = Regex.Matches(page.Content.ReadAsStringAsync().Result, "<a href=\"([^\"]*)\">([^<]*)</a>");
				for (int i = 0; i < links.Count; i++)
				{
					Console.WriteLine($"[{i + 1}] {links[i].Groups[2].Value}");
				}
				if (links.Count == 0 || !int.TryParse(Console.ReadLine(), out int choice) || choice < 1 || choice > links.Count)
				{
					return;
				}
				url = new Uri(new Uri(url), links[choice - 1].Groups[1].Value).ToString();
			}
		}
	}
}
