using System.Security.Cryptography.X509Certificates;

using Microsoft.AspNetCore.Builder;

using Microsoft.Extensions.DependencyInjection;

using Selravo.Pulse.Services.Certificates;

using Selravo.Core.Host;

namespace Selravo.Pulse;

/// <summary>
/// Host integration for Pulse's own managed TLS certificate: the managed-certificate configuration override,
/// the certificate reload service and the Kestrel HTTPS certificate selector.
/// </summary>


public static class PulseCertificateExtensions

{
	/// <summary>
	/// 'true' only when 'Cert:Enabled' is 'true' and the Kestrel 'Https' endpoint section exists.
	/// </summary>
	public static bool IsAutoManageEnabled(this IConfiguration configuration)

	{
		if (!configuration.GetValue<bool>("Cert:Enabled", false))
			return false;

		return configuration.GetSection("Kestrel:Endpoints:Https").Exists();
	}

	/// <summary>
	/// Registers the managed-certificate override, the <see cref="PulseCertificateReloadService"/> and the
	/// Kestrel 'ServerCertificateSelector' - all gated on <see cref="IsAutoManageEnabled"/>, so a run without
	/// it registers none of it.
	/// </summary>
	public static WebApplicationBuilder AddPulseCertificateManagement(this WebApplicationBuilder builder, string certificatesPath)
	{
		if (!IsAutoManageEnabled(builder.Configuration))
			return builder;

		builder.Configuration.AddManagedCertificateOverride();

		builder.Services.AddSingleton(sp =>
		{
			var reload = new PulseCertificateReloadService(
				sp.GetRequiredService<ILoggerFactory>(),
				sp.GetRequiredService<IConfiguration>());
			reload.Initialize(certificatesPath);
			return reload;
		});

		builder.WebHost.ConfigureKestrel(options =>

		{
			options.ConfigureHttpsDefaults(httpsOptions =>
			{
				httpsOptions.ServerCertificateSelector = (_, _) =>
					options.ApplicationServices.GetRequiredService<PulseCertificateReloadService>().GetCertificate();
			});
		});

		return builder;

	}
}
