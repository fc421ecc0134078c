// Stand-in for Square.OkHttp3, a binding that loads only on Android: the request is sent with
// System.Net.Http, and Enqueue calls back from another thread.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Java.IO;

namespace Square.OkHttp3
{
	public interface ICallback
	{
		void OnFailure(ICall call, IOException e);
		void OnResponse(ICall call, Response response);
	}

	public interface ICall
	{
		void Enqueue(ICallback callback);
	}

	public class OkHttpClient
	{
		private static readonly HttpClient Http = new HttpClient();

		public ICall NewCall(Request request) => new Call { Request = request };

		private class Call : ICall
		{
			public Request Request;

			public void Enqueue(ICallback callback) => Task.Run(async () =>
			{
				Response response = new Response();
				try
				{
					// Always a GET: this Request holds only a URL, while OkHttp's can carry a
					// method and body.
					HttpResponseMessage reply = await Http.GetAsync(Request.Address);
					response.StatusCode = (int)reply.StatusCode;
					response.Text = await reply.Content.ReadAsStringAsync();
				}
				catch (Exception e)
				{
					callback.OnFailure(this, new IOException(e.Message));
					return;
				}
				callback.OnResponse(this, response);
			});
		}
	}

	public class Request
	{
		public string Address;

		public class Builder
		{
			private readonly Request Request = new Request();

			public Builder Url(string url)
			{
				Request.Address = url;
				return this;
			}

			public Request Build() => Request;
		}
	}

	/// <summary>Its own body too: Body().String() gives the text.</summary>
	public class Response
	{
		public int StatusCode;
		public bool IsSuccessful => StatusCode / 100 == 2;
		public string Text;

		public Response Body() => this;

		public string String() => Text;

		public int Code() => StatusCode;

		/// <summary>
		/// Does nothing; OkHttp's Close releases the body.
		/// </summary>
		public void Close() { }
	}
}
