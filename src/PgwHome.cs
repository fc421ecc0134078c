/*
 * Shows the payment page from the Intent's URL in a WebView and waits for it to reach
 * payment-success.html, payment-fail.html or payment-cancel.html. On that page, a fresh
 * InitNorroRel built from the Intent's store id, signature key and test mode looks up the
 * transaction id that the Intent carries. A successful look-up goes to the listener's success,
 * failure or cancel callback, chosen by the page reached. A failed look-up goes to
 * OnPaymentProcessingFailed with the id and the error text, and either way the activity then
 * finishes.
 */
using Android.App;
using Android.OS;
using Android.Webkit;
using Org.Json;

namespace NorroRel
{
	/// <summary>Shows the payment page, then reports the transaction to the listener of InitPgw.</summary>
	[Activity]
	public class PgwHome : Activity, InitNorroRel.ITransactionInfoListener
	{
		private InitNorroRel.IOnInitListener Listener;
		private string TrxId;
		private string Page;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// Kept here, because InitNorroRel's constructor clears the static Listener.
			Listener = InitNorroRel.Listener;
			TrxId = Intent.GetStringExtra("TRX_ID");
			WebView webView = new WebView(this);
			SetContentView(webView);
			webView.SetWebViewClient(new PgwWebViewClient(this));
			webView.LoadUrl(Intent.GetStringExtra("URL"));
		}

		private void CheckTransaction(string page)
		{
			Page = page;
			InitNorroRel norroRel = new InitNorroRel(this, Intent.GetStringExtra("STORE_ID"), Intent.GetStringExtra("SIGNATURE_KEY"));
			norroRel.TestMode(Intent.GetBooleanExtra("TEST_MODE", true));
			norroRel.GetTransactionInfo(TrxId, this);
		}

		public void OnSuccess(JSONObject jsonObject)
		{
			if (Page == "payment-success.html")
			{
				Listener.OnPaymentSuccess(jsonObject);
			}
			else if (Page == "payment-fail.html")
			{
				Listener.OnPaymentFailure(jsonObject);
			}
			else
			{
				Listener.OnPaymentCancel(jsonObject);
			}
			Finish();
		}

		public void OnFailure(bool? error, string message)
		{
			JSONObject jsonObject = new JSONObject();
			jsonObject.Put("tran_id", TrxId);
			jsonObject.Put("error", message);
			Listener.OnPaymentProcessingFailed(jsonObject);
			Finish();
		}

		private class PgwWebViewClient : WebViewClient
		{
			public readonly PgwHome OuterInstance;
			public PgwWebViewClient(PgwHome outerInstance)
			{
				OuterInstance = outerInstance;
			}

			public override void OnPageFinished(WebView view, string url)
			{
				// For a URL ending in /payment-fail.html this gives payment-fail.html; with no
				// slash, LastIndexOf gives -1 and the whole URL is kept.
				string page = url.Substring(url.LastIndexOf('/') + 1);
				if (page == "payment-success.html" || page == "payment-fail.html" || page == "payment-cancel.html")
				{
					OuterInstance.CheckTransaction(page);
				}
			}
		}
	}
}
