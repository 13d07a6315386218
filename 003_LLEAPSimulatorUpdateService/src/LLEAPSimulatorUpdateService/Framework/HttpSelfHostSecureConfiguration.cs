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
	public class HttpSelfHostSecureConfiguration : HttpSelfHostConfiguration {
		public HttpSelfHostSecureConfiguration( string baseAddress )
			: base(baseAddress) {
		}

		protected override BindingParameterCollection OnConfigureBinding( HttpBinding httpBinding ) {
			httpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
			httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
			this.UserNamePasswordValidator = new MyCustomUserNameValidator();

			return base.OnConfigureBinding(httpBinding);
		}
	}

	public class MyCustomUserNameValidator : UserNamePasswordValidator {
		public override void Validate( string userName, string password ) {

			if(userName == null || password == null) {
				UpdateService.Log.Error("Username/pass failure (null)");
				throw new ArgumentNullException();
			}
			string ourHostName = System.Net.Dns.GetHostEntry("localhost").HostName;
			if(!(userName == "lsuc" && password.Equals(ourHostName, StringComparison.InvariantCultureIgnoreCase)))
			{
				UpdateService.Log.Error("Username/pass failure");
				throw new System.IdentityModel.Tokens.SecurityTokenException("Unknown Username or Password");
			}

			return;
		}
	}
}
