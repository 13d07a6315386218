using System;
using System.ServiceModel;
using System.IdentityModel.Selectors;
using System.ServiceModel.Channels;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web;

namespace LLEAPSimulatorUpdateService.Framework {
	/// <summary>
	/// Serves HTTPS only, asking for a client certificate on the transport, and also checks Basic
	/// credentials in a message handler on every request.
	/// </summary>
	public class HttpSelfHostSecureConfiguration : HttpSelfHostConfiguration {
		public HttpSelfHostSecureConfiguration( string baseAddress )
			: base(baseAddress) {
			// Mono's self-host asks for Basic credentials and calls the validator, but lets the
			// request through when it refuses them; this handler refuses it.
			MessageHandlers.Add(new BasicAuthenticationHandler(new MyCustomUserNameValidator()));
			// Under Mono each request the host waits for holds a thread-pool thread; with the
			// default of 100 a processor, waiting requests starve the listener of threads.
			MaxConcurrentRequests = 8;
		}

		/// <summary>
		/// The validator is assigned before the base call, which builds the binding parameters from
		/// this configuration.
		/// </summary>
		protected override BindingParameterCollection OnConfigureBinding( HttpBinding httpBinding ) {
			httpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
			httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
			this.UserNamePasswordValidator = new MyCustomUserNameValidator();

			return base.OnConfigureBinding(httpBinding);
		}
	}

	public class MyCustomUserNameValidator : UserNamePasswordValidator {
		/// <summary>
		/// Returns normally to accept and throws to refuse. The user name must match the "user"
		/// setting exactly, but the password ignores case, so "Abc" matches "abc".
		/// </summary>
		public override void Validate( string userName, string password ) {

			// This exception also becomes a 401 in BasicAuthenticationHandler, which catches every
			// exception.
			if(userName == null || password == null) {
				UpdateService.Log.Error("Username/pass failure (null)");
				throw new ArgumentNullException();
			}
			// The account comes from the settings; an empty password stands for the host name.
			string ourPassword = System.Configuration.ConfigurationManager.AppSettings["password"];
			if(string.IsNullOrEmpty(ourPassword))
				ourPassword = System.Net.Dns.GetHostEntry("localhost").HostName;
			if(!(userName == System.Configuration.ConfigurationManager.AppSettings["user"] && password.Equals(ourPassword, StringComparison.InvariantCultureIgnoreCase)))
			{
				UpdateService.Log.Error("Username/pass failure");
				throw new System.IdentityModel.Tokens.SecurityTokenException("Unknown Username or Password");
			}

			return;
		}
	}

	/// <summary>
	/// Answers 401 to a request whose Basic credentials the validator refuses.
	/// </summary>
	public class BasicAuthenticationHandler : System.Net.Http.DelegatingHandler {
		private readonly UserNamePasswordValidator validator;

		public BasicAuthenticationHandler( UserNamePasswordValidator validator ) {
			this.validator = validator;
		}

		/// <summary>
		/// Any failure refuses the request with 401: no Authorization header, a parameter that is
		/// not Base64, a scheme other than "Basic" (case counts, so "basic" fails), or a failed
		/// validation.
		/// </summary>
		protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync( System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken cancellationToken ) {
			var authorization = request.Headers.Authorization;
			try {
				// Splits at the first colon only, so the password may hold colons: "u:p:q" gives
				// "u" and "p:q".
				string[] credentials = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Parameter)).Split(new[] { ':' }, 2);
				if(authorization.Scheme != "Basic" || credentials.Length != 2)
					throw new ArgumentException("Not Basic credentials");
				validator.Validate(credentials[0], credentials[1]);
			} catch(Exception) {
				var refused = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized);
				// The Basic challenge tells a client which scheme to answer with.
				refused.Headers.WwwAuthenticate.Add(new System.Net.Http.Headers.AuthenticationHeaderValue("Basic"));
				return System.Threading.Tasks.Task.FromResult(refused);
			}
			return base.SendAsync(request, cancellationToken);
		}
	}
}
