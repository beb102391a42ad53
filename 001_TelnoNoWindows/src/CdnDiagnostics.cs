/*
 * Runs connection probes against the first lease whose protocol is "vless-cdn" and writes the
 * results to a report file. Both methods sync a ConnectionRepository until such a lease appears,
 * resolve the profile host to its first IPv4 address, generate a native config from the profile
 * and patch that JSON for each test variant. RunDockerAsync pipes each variant into a docker
 * container and appends its output as text. RunAsync starts the bundled xray core, sends requests
 * through its SOCKS inbound or, in tun mode, through the system route, and rewrites a JSON report
 * after every result.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TelnoNo.Core;

namespace TelnoNo.Windows;
// Diagnostic probes for the CDN lease.
static class CdnDiagnostics
{
	public static async Task RunDockerAsync(string report)
	{
		using var api=new ApiClient(Environment.GetEnvironmentVariable("TELNONO_API_URL")??Product.ApiUrl,WindowsHttpTransport.Create(),false);
		var repository=new ConnectionRepository(api,new ProtectedStateStore(null));
		Lease? lease=null;
		// The delay follows every failed attempt, including the sixth, so a missing lease costs
		// about 30 seconds before the marker overwrites the report.
		for(var attempt=0; attempt<6&&lease is null; attempt++)
		{
			await repository.SyncAsync(false,true);
			lease=repository.State.Leases.FirstOrDefault(x=>x.Protocol=="vless-cdn");
			if(lease is null){await Task.Delay(5000);}
		}
		if(lease is null)
		{
			File.WriteAllText(report,"no-current-cdn-lease");
			return;
		}
		var profile=ProxyProfile.Parse(lease.Protocol,lease.Configuration);
		var addresses=await Dns.GetHostAddressesAsync(profile.Host);
		// First throws if the host has no IPv4 address.
		var address=addresses.First(x=>x.AddressFamily==AddressFamily.InterNetwork);
		// Each variant pairs an xhttp mode with a DNS query strategy and gets a freshly generated
		// config with new random credentials.
		foreach(var variant in new[]{("packet-up","UseIP"),("packet-up","UseIPv4"),("auto","UseIPv4")})
		{
			var root=JsonNode.Parse(profile.NativeJson(15000,Guid.NewGuid().ToString("N"),Guid.NewGuid().ToString("N"),15001,address.ToString(),"eth0"))!;
			root["outbounds"]![0]!["streamSettings"]!["xhttpSettings"]!["mode"]=variant.Item1;
			root["dns"]!["queryStrategy"]=variant.Item2;
			root["inbounds"]![0]!["settings"]!["name"]="rr-test";
			root["inbounds"]![0]!["settings"]!["autoSystemRoutingTable"]=new JsonArray("0.0.0.0/1","128.0.0.0/1","::/1","8000::/1");
			root["inbounds"]![0]!["settings"]!.AsObject().Remove("autoSystemWfpBlockLeak");
			var start=new ProcessStartInfo("docker")
			{
				UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,
				RedirectStandardError=true,StandardInputEncoding=new UTF8Encoding(false)
			};
			// ArgumentList passes each item as a separate argument, so nothing needs quoting; -i
			// lets the config arrive on stdin.
			foreach(var argument in new[]{"run","--rm","-i","--cap-add","NET_ADMIN","--device","/dev/net/tun",
				"--sysctl","net.ipv6.conf.all.disable_ipv6=0","--tmpfs","/run:rw,noexec,nosuid,size=16m","telnono-cdn-diagnostic:local"})
				start.ArgumentList.Add(argument);
			File.AppendAllText(report,$"mode={variant.Item1};dns={variant.Item2}\n");
			using var child=Process.Start(start)!;
			// Both output streams start draining before stdin is written, so a child that fills a
			// pipe buffer cannot stall.
			var errors=child.StandardError.ReadToEndAsync();
			var output=child.StandardOutput.ReadToEndAsync();
			await child.StandardInput.WriteAsync(root.ToJsonString());
			// Closing stdin marks the end of the config.
			child.StandardInput.Close();
			using var timeout=new CancellationTokenSource(120000);
			// After 120 seconds the process tree is killed and the exception propagates, skipping
			// the remaining variants.
			try{await child.WaitForExitAsync(timeout.Token);}
			catch{child.Kill(true);throw;}
			File.AppendAllText(report,await output);
			File.AppendAllText(report,$"exit-code={child.ExitCode}\n");
			await errors;
		}
	}
	public static async Task RunAsync(string report,bool tun=false)
	{
		// Tun mode needs elevation and runs one pass at concurrency 1; otherwise two passes run,
		// at xmux concurrency 4 then 1.
		if(tun&&!VpnBroker.IsElevated){throw new UnauthorizedAccessException();}
		var results=new List<object>();
		// The whole list is reserialized after each result, so a run that stops partway still
		// leaves the results gathered so far.
		void add(object value){results.Add(value);File.WriteAllText(report,JsonSerializer.Serialize(results,Product.Json));}
		using var api=new ApiClient(Environment.GetEnvironmentVariable("TELNONO_API_URL")??Product.ApiUrl,WindowsHttpTransport.Create(),false);
		var repository=new ConnectionRepository(api,new ProtectedStateStore(null));
		// Only the first sync's failure stops the run; retries ignore the sync result, giving at
		// most six lookups five seconds apart.
		if(!await repository.SyncAsync(false,true)){add(new{stage="sync-failed"});return;}
		Lease? lease=repository.State.Leases.FirstOrDefault(x=>x.Protocol=="vless-cdn");
		for(var attempt=0;attempt<5&&lease is null;attempt++)
		{
			await Task.Delay(5000);
			await repository.SyncAsync(false,true);
			lease=repository.State.Leases.FirstOrDefault(x=>x.Protocol=="vless-cdn");
		}
		if(lease is null){add(new{stage="no-cdn-lease"});return;}
		var profile=ProxyProfile.Parse(lease.Protocol,lease.Configuration);
		var addresses=await Dns.GetHostAddressesAsync(profile.Host);
		var address=addresses.First(x=>x.AddressFamily==AddressFamily.InterNetwork);
		foreach(var concurrency in tun?new[]{1}:new[]{4,1})foreach(var alpn in new[]{"h2"})
		{
			// Binding to port 0 makes the OS pick a free loopback port, which is released for the
			// core; the next number is passed as the second port.
			var probePort=0;using(var listener=new TcpListener(IPAddress.Loopback,0)){listener.Start();probePort=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();}
			var probeUser=Guid.NewGuid().ToString("N");var probePassword=Guid.NewGuid().ToString("N");
			var root=JsonNode.Parse(profile.NativeJson(probePort,probeUser,probePassword,probePort+1,address.ToString(),tun?OutboundInterface.For(address):null))!;
			var inbounds=root["inbounds"]!.AsArray();
			if(!tun)inbounds.RemoveAt(0);
			// The socket is closed right after reading its port so the core can bind it.
			using var discover=new UdpClient(new IPEndPoint(IPAddress.Loopback,0));var portFromOs=((IPEndPoint)discover.Client.LocalEndPoint!).Port;discover.Close();
			if(!tun)inbounds.Add(new JsonObject{["tag"]="rr-tun",["listen"]="127.0.0.1",["port"]=portFromOs,["protocol"]="dokodemo-door",
				["settings"]=new JsonObject{["address"]="1.1.1.1",["port"]=53,["network"]="udp"}});
			// Debug logging gives the summary in the finally block core output to scan.
			root.AsObject().Remove("metrics");root["log"]!["loglevel"]="debug";var stream=root["outbounds"]![0]!["streamSettings"]!;
			if(tun){root["dns"]!["queryStrategy"]="UseIPv4";stream["xhttpSettings"]!["mode"]="auto";}
			stream["tlsSettings"]!["alpn"]=new JsonArray(alpn);
			stream["xhttpSettings"]!["xmux"]!["maxConcurrency"]=concurrency;
			add(new{stage="starting",concurrency,alpn});
			var start=new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,"cores","xray","xray.exe"))
			{WorkingDirectory=Path.Combine(AppContext.BaseDirectory,"cores","xray"),StandardInputEncoding=new UTF8Encoding(false),UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
			foreach(var argument in new[]{"run","-config","stdin:"})start.ArgumentList.Add(argument);
			using var process=Process.Start(start)!;
			var stdout=process.StandardOutput.ReadToEndAsync();
			var stderr=process.StandardError.ReadToEndAsync();
			try
			{
			await process.StandardInput.WriteAsync(root.ToJsonString());
			process.StandardInput.Close();
			// The half-second pause gives the core time to start listening.
			await Task.Delay(500);
			// Requests use the random probe credentials on the core's SOCKS5 inbound, 15 seconds
			// each.
			using var proxyClient=new HttpClient(new HttpClientHandler{Proxy=new WebProxy($"socks5://127.0.0.1:{probePort}")
			{Credentials=new NetworkCredential(probeUser,probePassword)}}){Timeout=TimeSpan.FromSeconds(15)};
			foreach(var url in new[]{"https://api.ipify.org/","https://example.com/","https://1.1.1.1/dns-query?name=example.com&type=A"})
			{
				var stopwatch=Stopwatch.StartNew();
				bool ok;
				try{using var request=new HttpRequestMessage(HttpMethod.Get,url);
					request.Headers.Accept.ParseAdd(url.Contains("dns-query")?"application/dns-json":"*/*");
					using var response=await proxyClient.SendAsync(request);ok=response.IsSuccessStatusCode;}
				catch{ok=false;}
				// Any exception or non-success status records ok=false with the elapsed time.
				add(new{stage="request",concurrency,alpn,target=url.Contains("ipify")?"exit":url.Contains("dns-query")?"doh":"web",ok,milliseconds=stopwatch.ElapsedMilliseconds});
			}
			if(!tun){using var dns=new UdpClient();
				try{var query=new byte[]{0x52,0x52,1,0,0,1,0,0,0,0,0,0,7,0x65,0x78,0x61,0x6d,0x70,0x6c,0x65,3,0x63,0x6f,0x6d,0,0,1,0,1};
					using var timeout=new CancellationTokenSource(15000);
					await dns.SendAsync(query,new IPEndPoint(IPAddress.Loopback,portFromOs),timeout.Token);
					var answer=(await dns.ReceiveAsync(timeout.Token)).Buffer;
					// Success needs a full 12-byte DNS header, a zero response code in the low
					// four bits of byte 3 and a nonzero answer count in bytes 6 and 7.
					add(new{stage="native-dns",concurrency,ok=answer.Length>=12&&(answer[3]&0xf)==0&&(answer[6]>0||answer[7]>0)});}
				catch{add(new{stage="native-dns",concurrency,ok=false});}}
			if(tun){
				// No proxy and no pooled connections, so this request takes the system route on a
				// new connection.
				using var directTun=new HttpClient(new SocketsHttpHandler
					{UseProxy=false,PooledConnectionLifetime=TimeSpan.Zero}){Timeout=TimeSpan.FromSeconds(15)};
				try{using var response=await directTun.GetAsync("https://api.ipify.org/");
					add(new{stage="normal-tun",ok=response.IsSuccessStatusCode});}
				catch(Exception exception){add(new{stage="normal-tun",ok=false,error=exception.InnerException is SocketException socket
					?socket.SocketErrorCode.ToString():exception.GetType().Name});}
				using var normalTun=new HttpClient(WindowsHttpTransport.Create()){Timeout=TimeSpan.FromSeconds(20)};
				foreach(var url in new[]{"https://1.1.1.1/","https://api.ipify.org/","https://example.com/"})
				{
					var stopwatch=Stopwatch.StartNew();
					bool ok;
					try{using var response=await normalTun.GetAsync(url);ok=response.IsSuccessStatusCode;}
					catch{ok=false;}
					add(new{stage="tun-request",concurrency,target=url.Contains("1.1.1.1")?"literal-ip":url.Contains("ipify")?"exit":"web",
						ok,milliseconds=stopwatch.ElapsedMilliseconds});
				}
			}
			}
			finally
			{
			// Runs even if a probe throws: records whether the core had already exited, kills it
			// otherwise, then collects all output.
			var exited=process.HasExited;
			if(!exited)process.Kill(true);
			await process.WaitForExitAsync();
			var logs=string.Concat(await stdout,await stderr);
			// Each string value longer than two characters in the lease configuration is masked
			// case-insensitively.
			foreach(var property in JsonDocument.Parse(lease.Configuration).RootElement.EnumerateObject())
				if(property.Value.ValueKind==JsonValueKind.String&&property.Value.GetString() is {Length:>2} secret)
					logs=logs.Replace(secret,"[profile-value]",StringComparison.OrdinalIgnoreCase);
			logs=logs.Replace(probeUser,"[probe-user]").Replace(probePassword,"[probe-password]");
			// GUID-like tokens and dotted IPv4 literals become [address], e.g. 104.16.1.2.
			logs=Regex.Replace(logs,@"\b[0-9a-f]{8}-[0-9a-f-]{27,}\b|\b(?:\d{1,3}\.){3}\d{1,3}\b","[address]");
			// Logs are reduced to keyword flags, their length, the first 80 lines and the stage
			// keywords found.
			add(new{stage="core-summary",concurrency,alpn,
				dnsFailures=logs.Contains("failed to lookup",StringComparison.OrdinalIgnoreCase),
				timeouts=logs.Contains("timeout",StringComparison.OrdinalIgnoreCase),
				transportFailures=logs.Contains("failed to dial",StringComparison.OrdinalIgnoreCase),
				tunFailure=logs.Contains("failed to create",StringComparison.OrdinalIgnoreCase),
				wintun=logs.Contains("wintun",StringComparison.OrdinalIgnoreCase),exited,
				outputLength=logs.Length,
				logLines=logs.Split('\n').Take(80).ToArray(),
				stages=new[]{"invalid character","failed to load","failed to build","failed to start","unknown","metrics",
					"bind","listen","config","tun","dns","routing","outbound","inbound","security"}
					.Where(keyword=>logs.Contains(keyword,StringComparison.OrdinalIgnoreCase)).ToArray()});
			}
		}
	}
}
