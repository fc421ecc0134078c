/*
 * Runs NorroRel's payment flow end to end against a local Gateway, with App as both the calling
 * activity and the listener. The tests read App's recorded lines in order through Next. Console
 * input drives the stub WebView's link choice. xUnit makes a new instance for each test, so each
 * test gets its own gateway and App, and Dispose stops that gateway.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Android.App;
using Android.Content;
using Microsoft.AspNetCore.Builder;
using NorroRel;
using Org.Json;
using Xunit;

public class NorroRelTests : IDisposable
{
	const string Address = "http://127.0.0.1:5099";
	const string Unreachable = "http://127.0.0.1:1";
	readonly WebApplication Server = Gateway.Start("--urls", Address);
	readonly App App = new App();

	public NorroRelTests()
	{
		// Some tests change these shared statics, so each test starts with both pointing at its
		// own gateway.
		InitNorroRel.SandboxUrl = InitNorroRel.SecureUrl = Address;
		// An empty reader makes the stub WebView's ReadLine return null, so it stops on the
		// payment page without a choice.
		Console.SetIn(new StringReader(""));
	}

	public void Dispose() => Server.StopAsync().Wait();

	InitNorroRel NewPayment(Context context, string signatureKey = "demo-signature-key")
	{
		var norroRel = new InitNorroRel(context, "demo-store", signatureKey);
		norroRel.AutoGenerateTransactionId(true);
		norroRel.SetTransactionParameter("150.00", "BDT", "Two notebooks");
		norroRel.SetCustomerDetails("Rahim", "rahim@example.com", "01700000000", "Road 1", "Dhaka", "Bangladesh");
		return norroRel;
	}

	string Next()
	{
		// Callbacks can come from other threads, so this waits up to ten seconds for the next line
		// and fails the test if none arrives.
		Assert.True(App.Calls.TryTake(out string call, 10000));
		return call;
	}

	[Fact]
	public void InitPgwStartsPgwHomeWithThePaymentPage()
	{
		NewPayment(App).InitPgw(App);
		Assert.Equal("Start 1000", Next());
		Assert.Equal(typeof(PgwHome), App.Started.Type);
		Assert.StartsWith(Address + "/pay/", App.Started.GetStringExtra("URL"));
		// NewPayment never calls TestMode, so this expects test mode to be on by default.
		Assert.True(App.Started.GetBooleanExtra("TEST_MODE", false));
		Assert.Equal("demo-store", App.Started.GetStringExtra("STORE_ID"));
	}

	[Theory]
	[InlineData("1", "OnPaymentSuccess", "Successful")]
	[InlineData("2", "OnPaymentFailure", "Failed")]
	[InlineData("3", "OnPaymentCancel", "Cancelled")]
	public void PaymentPageReportsTheOutcomeAndReturnsToTheApp(string choice, string callback, string status)
	{
		// Choices 1, 2 and 3 follow the page's links Pay, Fail and Cancel; the next ReadLine gets
		// null and ends the stub's loop.
		Console.SetIn(new StringReader(choice + "\n"));
		NewPayment(App).InitPgw(App);
		new InitNorroRel(App, "", "");
		Assert.Equal("Start 1000", Next());
		string call = Next();
		Assert.StartsWith(callback + " ", call);
		var outcome = new JSONObject(call.Substring(callback.Length + 1));
		Assert.Equal(status, outcome.GetString("pay_status"));
		Assert.Equal(App.Started.GetStringExtra("TRX_ID"), outcome.GetString("tran_id"));
		Assert.Equal("OnActivityResult 1000", Next());
	}

	[Fact]
	public void GetTransactionInfoAnswersTheRecordedPayment()
	{
		var norroRel = NewPayment(App);
		norroRel.AutoGenerateTransactionId(false);
		norroRel.TransactionId = "ORDER-1001";
		norroRel.InitPgw(App);
		Assert.Equal("Start 1000", Next());
		norroRel.GetTransactionInfo("ORDER-1001", App);
		new InitNorroRel(App, "", "");
		// No choice was read, so the payment keeps the Pending status the gateway gave it when it
		// was posted.
		Assert.Contains("\"pay_status\":\"Pending\"", Next());
	}

	[Fact]
	public void GenerateTrxIdIsThreeLettersAndUnixMillis()
	{
		long before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		string id = new InitNorroRel(App, "demo-store", "demo-signature-key").generate_trx_id();
		Assert.Matches("^[A-Z]{3}[0-9]+$", id);
		// The part after the three letters must be a millisecond time between the two clock reads
		// around the call.
		Assert.InRange(long.Parse(id.Substring(3)), before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
	}

	[Fact]
	public void InitPgwRefusesMissingDetailsAndTransactionId()
	{
		new InitNorroRel(App, "demo-store", "demo-signature-key").InitPgw(App);
		Assert.Equal("OnInitFailure Payment info or customer details are missing.", Next());
		var norroRel = NewPayment(App);
		norroRel.AutoGenerateTransactionId(false);
		norroRel.InitPgw(App);
		Assert.StartsWith("OnInitFailure You need to provide a transaction id.", Next());
	}

	[Fact]
	public void InitPgwReportsAWrongKeyAndAContextThatIsNotAnActivity()
	{
		NewPayment(App, "wrong-key").InitPgw(App);
		new InitNorroRel(App, "", "");
		Assert.StartsWith("OnInitFailure Invalid Store ID.", Next());
		NewPayment(new Context()).InitPgw(App);
		Assert.Contains("Android.App.Activity", Next());
	}

	[Fact]
	public void LiveModeGoesToSecureUrl()
	{
		// Only SecureUrl still reaches the gateway, so with test mode off both the payment and the
		// look-up must use it.
		InitNorroRel.SandboxUrl = Unreachable;
		var norroRel = NewPayment(App);
		norroRel.TestMode(false);
		norroRel.InitPgw(App);
		Assert.Equal("Start 1000", Next());
		Assert.False(App.Started.GetBooleanExtra("TEST_MODE", true));
		norroRel.GetTransactionInfo(App.Started.GetStringExtra("TRX_ID"), App);
		Assert.StartsWith("OnSuccess {", Next());
	}

	[Fact]
	public void FailedLookupsReachOnFailureAndOnPaymentProcessingFailed()
	{
		new InitNorroRel(App, "demo-store", "wrong-key").GetTransactionInfo("ORDER-1", App);
		// The gateway's text reply is not JSON, and what reaches OnFailure matches the Json stub's
		// parse error, Value Invalid Store ID is not a JSON object.
		Assert.StartsWith("OnFailure Value Invalid Store ID", Next());
		Console.SetIn(new GatewayGoneReader());
		NewPayment(App).InitPgw(App);
		Assert.Equal("Start 1000", Next());
		// PgwHome's look-up, in test mode by default, meets the unreachable sandbox and reports
		// the id with the connection error.
		var failed = new JSONObject(Next().Substring("OnPaymentProcessingFailed ".Length));
		Assert.Equal(App.Started.GetStringExtra("TRX_ID"), failed.GetString("tran_id"));
		Assert.Contains("refused", failed.GetString("error"));
		Assert.Equal("OnActivityResult 1000", Next());
		InitNorroRel.SandboxUrl = Address + "/gone";
		new InitNorroRel(App, "", "").GetTransactionInfo("ORDER-1", App);
		Assert.StartsWith("OnFailure", Next());
	}

	// Chooses Pay, then takes the gateway away before the look-up.
	class GatewayGoneReader : StringReader
	{
		public GatewayGoneReader() : base("") { }

		/// <summary>
		/// Runs when the stub WebView asks for a choice, after the payment was posted, so only the
		/// later look-up meets the unreachable address.
		/// </summary>
		public override string ReadLine()
		{
			InitNorroRel.SandboxUrl = Unreachable;
			return "1";
		}
	}
}

class App : Activity, InitNorroRel.IOnInitListener, InitNorroRel.ITransactionInfoListener
{
	public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
	public Intent Started;

	public override void StartActivityForResult(Intent intent, int requestCode)
	{
		Started = intent;
		Calls.Add("Start " + requestCode);
		// The base runs the started activity's OnCreate right here, after Start is recorded, so
		// Start comes before that payment's outcome.
		base.StartActivityForResult(intent, requestCode);
	}

	protected override void OnActivityResult(int requestCode, Result resultCode, Intent data) => Calls.Add("OnActivityResult " + requestCode);
	public void OnInitFailure(bool? error, string message) => Calls.Add("OnInitFailure " + message);
	public void OnPaymentSuccess(JSONObject jsonObject) => Calls.Add("OnPaymentSuccess " + jsonObject);
	public void OnPaymentFailure(JSONObject jsonObject) => Calls.Add("OnPaymentFailure " + jsonObject);
	public void OnPaymentProcessingFailed(JSONObject jsonObject) => Calls.Add("OnPaymentProcessingFailed " + jsonObject);
	public void OnPaymentCancel(JSONObject jsonObject) => Calls.Add("OnPaymentCancel " + jsonObject);
	public void OnSuccess(JSONObject jsonObject) => Calls.Add("OnSuccess " + jsonObject);
	public void OnFailure(bool? error, string message) => Calls.Add("OnFailure " + message);
}
