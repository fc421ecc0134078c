// Stand-in for the gateway's sandbox and secure servers: takes a payment, shows a sandbox payment
// page (Pay, Fail, Cancel) and answers the transaction check. Store ids and their signature keys
// are the settings under "Stores".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

public static class Gateway
{
	public static void Main(string[] args) => Start(args).WaitForShutdown();

	public static WebApplication Start(params string[] args)
	{
		WebApplication app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
		var stores = app.Configuration.GetSection("Stores");
		var payments = new ConcurrentDictionary<string, Dictionary<string, string>>();
		var outcomes = new Dictionary<string, (string Status, string Url)>
		{
			["Pay"] = ("Successful", "success_url"), ["Fail"] = ("Failed", "fail_url"), ["Cancel"] = ("Cancelled", "cancel_url")
		};

		app.MapPost("/index.php", async (HttpRequest request) =>
		{
			IFormCollection form = await request.ReadFormAsync();
			if (stores[form["store_id"]] != form["signature_key"])
			{
				return Results.Text("Invalid Store ID");
			}
			var payment = form.Where(f => f.Key != "signature_key").ToDictionary(f => f.Key, f => f.Value.ToString());
			payment["pay_status"] = "Pending";
			payments[payment["tran_id"]] = payment;
			return Results.Json(new { payment_url = $"{request.Scheme}://{request.Host}/pay/{payment["tran_id"]}" });
		});
		app.MapGet("/pay/{id}", (string id) =>
			Results.Content(string.Join(" ", outcomes.Keys.Select(k => $"<a href=\"/pay/{id}/{k}\">{k}</a>")), "text/html"));
		app.MapGet("/pay/{id}/{choice}", (string id, string choice) =>
		{
			payments[id]["pay_status"] = outcomes[choice].Status;
			return Results.Redirect("/" + payments[id][outcomes[choice].Url]);
		});
		app.MapGet("/api/v1/trxcheck/request.php", (string request_id, string store_id, string signature_key) =>
			stores[store_id] != signature_key ? Results.Text("Invalid Store ID") : Results.Json(payments.GetValueOrDefault(request_id)));
		app.Start();
		return app;
	}
}
