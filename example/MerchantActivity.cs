// A merchant app that pays for one order through NorroRel, then looks the transaction up.
using System;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using NorroRel;
using Org.Json;

public class MerchantActivity : Activity, InitNorroRel.IOnInitListener, InitNorroRel.ITransactionInfoListener
{
	/// <summary>
	/// The command-line arguments padded with defaults: the gateway address, the store id and the
	/// signature key.
	/// </summary>
	static string[] Args;
	/// <summary>
	/// Main blocks on this until Print sets it, so the process ends with the first final message.
	/// </summary>
	static readonly ManualResetEventSlim Done = new ManualResetEventSlim();
	InitNorroRel NorroRel;
	string TrxId;

	// Android's part: make the Activity, call OnCreate, and keep the app alive until the outcome.
	static void Main(string[] args)
	{
		// Skip drops as many defaults as there are arguments. With one argument, Args is that
		// address plus demo-store and demo-signature-key; with three or more, nothing is added.
		Args = args.Concat(new[] { "http://127.0.0.1:5080", "demo-store", "demo-signature-key" }.Skip(args.Length)).ToArray();
		new MerchantActivity().OnCreate(null);
		Done.Wait();
	}

	protected override void OnCreate(Bundle savedInstanceState)
	{
		base.OnCreate(savedInstanceState);
		// Both addresses point at the same server, so the test-mode setting does not change where
		// requests go.
		InitNorroRel.SandboxUrl = InitNorroRel.SecureUrl = Args[0];
		NorroRel = new InitNorroRel(this, Args[1], Args[2]);
		NorroRel.TestMode(true);
		NorroRel.AutoGenerateTransactionId(true);
		NorroRel.SetTransactionParameter("150.00", "BDT", "Two notebooks");
		NorroRel.SetCustomerDetails("Rahim Uddin", "rahim@example.com", "01700000000", "House 12, Road 5", "Dhaka", "Bangladesh");
		NorroRel.InitPgw(this);
	}

	public void OnInitFailure(bool? error, string message) => Print("OnInitFailure: " + message);
	public void OnPaymentSuccess(JSONObject jsonObject) => Outcome("OnPaymentSuccess", jsonObject);
	public void OnPaymentFailure(JSONObject jsonObject) => Outcome("OnPaymentFailure", jsonObject);
	public void OnPaymentCancel(JSONObject jsonObject) => Outcome("OnPaymentCancel", jsonObject);
	public void OnPaymentProcessingFailed(JSONObject jsonObject) => Outcome("OnPaymentProcessingFailed", jsonObject);

	/// <summary>
	/// Prints the outcome and keeps its tran_id for the look-up in OnActivityResult. It does not
	/// set Done, and GetString throws when tran_id is absent.
	/// </summary>
	void Outcome(string callback, JSONObject jsonObject)
	{
		Console.WriteLine(callback + ": " + jsonObject);
		TrxId = jsonObject.GetString("tran_id");
	}

	protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
	{
		Console.WriteLine("Back in the app, request code " + requestCode);
		// PgwHome calls the outcome listener before Finish, so TrxId is already set here.
		NorroRel.GetTransactionInfo(TrxId, this);
	}

	public void OnSuccess(JSONObject jsonObject) => Print("Transaction: " + jsonObject);
	public void OnFailure(bool? error, string message) => Print("Look-up failed: " + message);

	static void Print(string line)
	{
		Console.WriteLine(line);
		Done.Set();
	}
}
