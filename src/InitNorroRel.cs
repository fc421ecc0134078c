/*
 * Collects store credentials, payment fields and customer fields, then posts them as a form to a
 * sandbox or live endpoint chosen by the test-mode flag. When the reply is JSON with a
 * payment_url, it starts a PgwHome activity for result with request code 1000 and passes that URL
 * plus the mode, transaction id, store id and signature key as extras. InitPgw only proceeds after
 * SetTransactionParameter and SetCustomerDetails have both been called, and after a transaction id
 * has been set or auto-generation is on. GetTransactionInfo separately sends an OkHttp GET to a
 * transaction-check endpoint and hands the parsed JSON body to a listener on the UI thread.
 */
using Android.Content;
using Java.IO;
using Org.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

using Square.OkHttp3;

namespace NorroRel
{
	public class InitNorroRel
	{
        public static Random Random = new Random();
        /// <summary>
        /// The 26 uppercase letters from which RandomString draws each prefix character.
        /// </summary>
        public const string Data = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		/// <summary>
		/// IsTestMode picks SandboxUrl, otherwise SecureUrl, for both the init POST and the
		/// transaction check.
		/// </summary>
		public static string SandboxUrl = "https://sandbox.norrorel.com";
		public static string SecureUrl = "https://secure.norrorel.com";
		/// <summary>
		/// This must be an Activity at run time, because InitGateway and TransactionInfoCallback
		/// cast it to Android.App.Activity.
		/// </summary>
		private Context Context;
		private string StoreId;
		private string SignatureKey;
		private string TrxId;
		private string TrxAmount;
		private string TrxCurrency;
		private string CustomerName;
		private string CustomerEmail;
		private string CustomerPhone;
		private string CustomerAddress;
		private string CustomerCity;
		private string CustomerCountry;
		private string PaymentDescription;
		/// <summary>
		/// Only SetTransactionParameter and SetCustomerDetails set these two flags, and InitPgw
		/// fails until both are true.
		/// </summary>
		private bool IsPaymentInfoSet;
		private bool IsCustomerInfoSet;
		private bool AutoGenerateTrx;
		/// <summary>
		/// The constructor sets this to true, so requests go to the sandbox until TestMode(false)
		/// is called.
		/// </summary>
		private bool IsTestMode;

		/// <summary>
		/// Static, so every instance shares these. The constructor resets both to null; a request
		/// keeps the listener it was started with.
		/// </summary>
		public static IOnInitListener Listener;
		public static ITransactionInfoListener TrxListener;

		public InitNorroRel(Context context, string storeId, string signatureKey)
		{
			this.Context = context;
			this.StoreId = storeId;
			this.SignatureKey = signatureKey;
			Listener = null;
			TrxListener = null;
			IsCustomerInfoSet = false;
			IsPaymentInfoSet = false;
			AutoGenerateTrx = false;
			IsTestMode = true;

			// The text fields start as empty strings, but TrxId is not set here and stays null
			// until it is assigned or generated.
			TrxAmount = "";
			TrxCurrency = "";
			PaymentDescription = "";
			CustomerName = "";
			CustomerEmail = "";
			CustomerAddress = "";
			CustomerPhone = "";
			CustomerCity = "";
			CustomerCountry = "";
		}

		/// <summary>
		/// Passing null throws InvalidOperationException from .Value, and TestMode behaves the same
		/// way.
		/// </summary>
		public virtual void AutoGenerateTransactionId(bool? generate)
		{
			this.AutoGenerateTrx = generate.Value;
		}

		/// <summary>
		/// This is write-only, and InitPgw overwrites the value whenever auto-generation is on.
		/// </summary>
		public virtual string TransactionId
		{
			set
			{
				this.TrxId = value;
			}
		}

		public virtual void SetTransactionParameter(string transactionAmount, string transactionCurrency, string paymentDescription)
		{
			this.TrxAmount = transactionAmount;
			this.TrxCurrency = transactionCurrency;
			this.PaymentDescription = paymentDescription;
			IsPaymentInfoSet = true;
		}

		public virtual void SetCustomerDetails(string customerName, string customerEmail, string customerPhone, string customerAddress, string customerCity, string customerCountry)
		{
			this.CustomerName = customerName;
			this.CustomerEmail = customerEmail;
			this.CustomerAddress = customerAddress;
			this.CustomerPhone = customerPhone;
			this.CustomerCity = customerCity;
			this.CustomerCountry = customerCountry;
			IsCustomerInfoSet = true;
		}

		public virtual void TestMode(bool? mode)
		{
			this.IsTestMode = mode.Value;
		}

		public virtual void InitPgw(IOnInitListener listener)
		{
			Listener = listener;

			// Missing payment or customer info is checked before the transaction id, so it is the
			// error reported when both are absent.
			if ( IsPaymentInfoSet && IsCustomerInfoSet)
			{
				if (AutoGenerateTrx)
				{
					// The generated id replaces any id set earlier through TransactionId.
					this.TrxId = generate_trx_id();
					InitGateway();
				}
				else
				{
					// This check runs only when auto-generation is off, and both null and "" fail
					// it.
					if(string.IsNullOrEmpty(TrxId))
					{
						listener.OnInitFailure(true, "You need to provide a transaction id. You can auto generate transaction id by setting autoGenerateTrx as true.");
						return;
					}
					InitGateway();
				}

			}
			else
			{
				listener.OnInitFailure(true, "Payment info or customer details are missing.");
			}
		}

		/// <summary>
		/// The method returns to InitPgw at the first await, so results reach the caller only
		/// through the listener copied into the local below.
		/// </summary>
		private async void InitGateway()
		{

			IOnInitListener listener = Listener;
			try
			{
				using HttpClient client = new HttpClient();

				if (IsTestMode)
				{
					// The sandbox branch and the live branch below differ only in the base URL.
					string response = await(await client.PostAsync(SandboxUrl + "/index.php", CreateFormContent())).Content.ReadAsStringAsync();
					// A plain substring test on the raw body runs before JSON parsing, so any
					// reply containing this text counts as bad credentials whatever its HTTP
					// status.
					if(response.Contains("Invalid Store ID"))
					{
						listener.OnInitFailure(true, "Invalid Store ID. Please check your credentials. Also, did you forget to disable test mode?");
						return;
					}
					else
					{
						try
						{
							// GetString throws JSONException if the body is not a JSON object or
							// has no payment_url, and the catch below reports that message.
							string receivedUrl = new JSONObject(response).GetString("payment_url");

							Intent Intent = new Intent(Context, typeof(PgwHome));
							Intent.PutExtra("URL", receivedUrl);
							Intent.PutExtra("TEST_MODE", IsTestMode);
							Intent.PutExtra("TRX_ID", TrxId);
							Intent.PutExtra("STORE_ID", StoreId);
							Intent.PutExtra("SIGNATURE_KEY", SignatureKey);
							// This puts the request's own listener back in the shared static field
							// before the payment activity starts, in case another call replaced it
							// during the await.
							Listener = listener;
							((Android.App.Activity)Context).StartActivityForResult(Intent, 1000);
						}
						catch (JSONException e)
						{
                            listener.OnInitFailure(true, e.Message);
                        }
					}
				}
				else
				{
					string response = await(await client.PostAsync(SecureUrl + "/index.php", CreateFormContent())).Content.ReadAsStringAsync();
					if (response.Contains("Invalid Store ID"))
					{
						listener.OnInitFailure(true, "Invalid Store ID. Please check your credentials. Also, did you forget to disable test mode?");
						return;
					}
					else
					{
						try
						{
							string receivedUrl = new JSONObject(response).GetString("payment_url");

							Intent Intent = new Intent(Context, typeof(PgwHome));
							Intent.PutExtra("URL", receivedUrl);
							Intent.PutExtra("TEST_MODE", IsTestMode);
							Intent.PutExtra("TRX_ID", TrxId);
							Intent.PutExtra("STORE_ID", StoreId);
							Intent.PutExtra("SIGNATURE_KEY", SignatureKey);
							Listener = listener;
							((Android.App.Activity)Context).StartActivityForResult(Intent, 1000);
						}
						catch (JSONException e)
						{
							listener.OnInitFailure(true, e.Message);
						}
					}
				}
			}
			catch (Exception e)
			{
				// Network errors, HTTP client errors and a failed Context cast all end here and
				// are reported with their message.
				System.Console.WriteLine(e);
				listener.OnInitFailure(true, e.Message);
			}
			
		}

		/// <summary>
		/// The body is form-urlencoded; only the "type" field asks for a JSON reply.
		/// </summary>
		FormUrlEncodedContent CreateFormContent()
		{
			FormUrlEncodedContent content = null;

			try
			{
				// tran_id comes from TrxId, which InitPgw has already checked or generated before
				// this is built.
				content = new FormUrlEncodedContent(new[]
				{
					new KeyValuePair<string, string>("store_id", this.StoreId),
					new KeyValuePair<string, string>("signature_key", this.SignatureKey),
					new KeyValuePair<string, string>("cus_name", this.CustomerName),
					new KeyValuePair<string, string>("cus_email", this.CustomerEmail),
					new KeyValuePair<string, string>("cus_phone", this.CustomerPhone),
					new KeyValuePair<string, string>("cus_add1", this.CustomerAddress),
					new KeyValuePair<string, string>("cus_city", this.CustomerCity),
					new KeyValuePair<string, string>("cus_country", this.CustomerCountry),
					new KeyValuePair<string, string>("amount", this.TrxAmount), //payment_amount
					new KeyValuePair<string, string>("tran_id", TrxId), //payment_id
					new KeyValuePair<string, string>("currency", this.TrxCurrency),
					new KeyValuePair<string, string>("success_url", "android-sdk/payment-success.html"), //change your success page name accordingly
					new KeyValuePair<string, string>("fail_url", "android-sdk/payment-fail.html"),
					new KeyValuePair<string, string>("cancel_url", "android-sdk/payment-cancel.html"),
					new KeyValuePair<string, string>("desc", this.PaymentDescription),
					new KeyValuePair<string, string>("type", "json")
				});

			}
			catch (JSONException e)
			{
				System.Console.WriteLine(e.ToString());
				System.Console.Write(e.StackTrace);
			}

			return content;
		}

		public virtual string generate_trx_id()
		{
			// For example, a prefix of "QKA" and a millisecond count of 12345 give "QKA12345", so
			// the id is always three letters followed by the current Unix milliseconds.
			return RandomString() + DateTimeHelper.CurrentUnixTimeMillis().ToString();
		}

		static string RandomString()
		{
			StringBuilder finalString = new StringBuilder(3);

			for (int i = 0; i < 3; i++)
			{
				// Random.Next(26) returns 0 to 25, which is always a valid index into Data.
				finalString.Append(Data[Random.Next(Data.Length)]);
			}

			return finalString.ToString();
		}

		public virtual void GetTransactionInfo(string transactionId, ITransactionInfoListener trxListener)
		{
			// The static field must be set before the callback is constructed, because the
			// callback copies it in a field initializer.
			TrxListener = trxListener;
			OkHttpClient client = new OkHttpClient();
			string fetchUrl = "";
			if (IsTestMode)
			{
				fetchUrl = SandboxUrl + "/api/v1/trxcheck/request.php?request_id=" + transactionId + "&store_id=" + this.StoreId + "&signature_key=" + this.SignatureKey + "&type=json";
			}
			else
			{
				fetchUrl = SecureUrl + "/api/v1/trxcheck/request.php?request_id=" + transactionId + "&store_id=" + this.StoreId + "&signature_key=" + this.SignatureKey + "&type=json";
			}

			Request request = (new Request.Builder()).Url(fetchUrl).Build();
			// Enqueue returns at once, and OkHttp runs the request and the callback on its own
			// background thread.
			client.NewCall(request).Enqueue(new TransactionInfoCallback(this));
		}

		private class TransactionInfoCallback : Java.Lang.Object, ICallback
		{
			public readonly InitNorroRel OuterInstance;
			/// <summary>
			/// Taken at construction, so a later overwrite of the static field does not redirect
			/// this callback.
			/// </summary>
			public readonly ITransactionInfoListener TrxListener = InitNorroRel.TrxListener;
			public TransactionInfoCallback(InitNorroRel outerInstance)
			{
				OuterInstance = outerInstance;
			}

            public void OnFailure(ICall call, IOException e)
			{
				// This runs on the OkHttp thread, not the UI thread, unlike the success path.
				TrxListener.OnFailure(true, e.Message);
			}

			public void OnResponse(ICall call, Response response)
			{
				if (response.IsSuccessful)
				{
					try
					{
						// The body is read in full on the background thread before anything is
						// posted to the UI thread.
						string body = response.Body().String();
						((Android.App.Activity)OuterInstance.Context).RunOnUiThread(() =>
						{
							try
							{
								TrxListener.OnSuccess(new JSONObject(body));
							}
							catch (JSONException e)
							{
								TrxListener.OnFailure(true, e.Message);
							}
						});
					}
					catch (Exception e)
					{
						// Failures while reading the body or casting Context are reported on the
						// background thread.
						TrxListener.OnFailure(true, e.Message);
					}
				}
				else
				{
					response.Close();
					// For a 404 reply the message is "Unexpected code 404".
					TrxListener.OnFailure(true, "Unexpected code " + response.Code());
				}
			}
		}

        /// <summary>
        /// This class calls only OnInitFailure, and its error argument is always true here.
        /// </summary>
        public interface IOnInitListener
        {
            void OnInitFailure(bool? error, string message);
            void OnPaymentSuccess(JSONObject jsonObject);
            void OnPaymentFailure(JSONObject jsonObject);
            void OnPaymentProcessingFailed(JSONObject jsonObject);
            void OnPaymentCancel(JSONObject jsonObject);
        }

        /// <summary>
        /// Failures from this class always pass true as the error argument.
        /// </summary>
        public interface ITransactionInfoListener
		{
            void OnSuccess(JSONObject jsonObject);
            void OnFailure(bool? error, string message);
        }
	}

}
