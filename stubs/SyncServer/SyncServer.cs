// Stand-in for the vendor's sync web service (SOAP), which commands other machines and is not
// rebuilt here. It answers the operations the client calls, in the wire format of the client's
// generated proxy, from what it keeps in its data folder:
//   credentials.txt                   lines "OnlineID Password" it accepts for certificate installs
//   <PracticeKey>/client.cer          the client certificate installed with it
//   <PracticeKey>/PollingFrequency.txt   minutes (1 when missing)
//   <PracticeKey>/Tasks/<code>.xml    recurring tasks handed out with the configuration
//   <PracticeKey>/Commands/<code>.xml commands, handed out one per answer in name order, each once
//                                     (then moved to Sent/); none with the answer to a folder monitor
//   <PracticeKey>/Parameters/<code>/*.xml   command parameters for a command code
//   <PracticeKey>/Results/            every result it receives, decrypted and unpacked
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using Ionic.Zlib;
using LANNERIX.Client.Common;
using LANNERIX.Client.Sync.Data.SyncWS;
using LANNERIX.Client.Sync.Shared;
using ProtoBuf;
using FileInfo = LANNERIX.Client.Sync.Shared.FileInfo;
using ParameterInfo = LANNERIX.Client.Sync.Data.SyncWS.ParameterInfo;

namespace Stubs
{
	public class SyncServer : IDisposable
	{
		private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

		private class Token
		{
			public string PracticeKey;
			public int NextTokenUseIndex;
			public DateTime LastUse;
		}

		private readonly HttpListener _Listener = new HttpListener();
		private readonly Dictionary<string, XmlSerializer[]> _Serializers = new Dictionary<string, XmlSerializer[]>();
		private readonly Dictionary<string, Token> _Tokens = new Dictionary<string, Token>();
		private readonly Random _Random = new Random();
		private readonly string _Url;
		private readonly string _DataFolder;
		private readonly RSACryptoServiceProvider _Key;

		/// <summary>
		/// A token unused for longer than this is answered with SecurityTokenExpired.
		/// </summary>
		public TimeSpan TokenWindow { get; set; }

		public SyncServer(string sUrl, string sDataFolder, RSACryptoServiceProvider key)
		{
			_Url = sUrl;
			_DataFolder = sDataFolder;
			_Key = key;
			TokenWindow = TimeSpan.FromMinutes(60);

			// The same mappings the proxy's SoapHttpClientProtocol builds from its methods.
			XmlReflectionImporter importer = new XmlReflectionImporter("https://www.vendor.example/Sync/2013/07/30");
			foreach (MethodInfo mi in typeof(Service).GetMethods())
			{
				SoapDocumentMethodAttribute sdm = (SoapDocumentMethodAttribute)Attribute.GetCustomAttribute(mi, typeof(SoapDocumentMethodAttribute));
				if (sdm == null)
					continue;
				XmlReflectionMember[] request = mi.GetParameters()
					.Select(o => new XmlReflectionMember { MemberName = o.Name, MemberType = o.ParameterType, XmlAttributes = new XmlAttributes(o) })
					.ToArray();
				XmlReflectionMember[] response = { new XmlReflectionMember { MemberName = mi.Name + "Result", MemberType = mi.ReturnType, XmlAttributes = new XmlAttributes(mi.ReturnTypeCustomAttributes) } };
				_Serializers[mi.Name] = XmlSerializer.FromMappings(new[]
				{
					importer.ImportMembersMapping(mi.Name, sdm.RequestNamespace, request, true),
					importer.ImportMembersMapping(mi.Name + "Response", sdm.ResponseNamespace, response, true)
				});
			}

			Uri uri = new Uri(sUrl);
			_Listener.Prefixes.Add(string.Format("{0}://{1}:{2}/", uri.Scheme, uri.Host, uri.Port));
			_Listener.Start();
			new Thread(Listen) { IsBackground = true }.Start();
		}

		public static void Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.WriteLine("SyncServer.exe URL DataFolder");
				return;
			}
			X509Certificate2 keyPair = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerCertificate.pfx"), "", X509KeyStorageFlags.Exportable);
			new SyncServer(args[0], args[1], (RSACryptoServiceProvider)keyPair.PrivateKey);
			Console.WriteLine("Answering on {0} from {1}", args[0], Path.GetFullPath(args[1]));
			Thread.Sleep(Timeout.Infinite);
		}

		public void Dispose()
		{
			_Listener.Close();
		}

		#region SOAP
		private void Listen()
		{
			while (_Listener.IsListening)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = _Listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				// A client that drops its connection (its AppDomain unloaded mid-request) fails only that answer.
				try
				{
					using (HttpListenerResponse response = ctx.Response)
					{
						response.ContentType = "text/xml; charset=utf-8";
						using (XmlWriter xw = XmlWriter.Create(response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
						{
							xw.WriteStartElement("soap", "Envelope", SoapNamespace);
							xw.WriteStartElement("soap", "Body", SoapNamespace);
							try
							{
								using (XmlReader xr = XmlReader.Create(ctx.Request.InputStream))
								{
									xr.ReadToFollowing("Body", SoapNamespace);
									xr.Read();
									xr.MoveToContent();
									string sOperation = xr.LocalName;
									XmlSerializer[] serializers = _Serializers[sOperation];
									object[] parameters = (object[])serializers[0].Deserialize(xr);
									object result = GetType().GetMethod(sOperation).Invoke(this, parameters);
									Console.WriteLine("{0:HH:mm:ss} {1}", DateTime.Now, sOperation);
									serializers[1].Serialize(xw, new[] { result });
								}
							}
							catch (Exception ex)
							{
								Console.WriteLine(ex);
								response.StatusCode = 500;
								xw.WriteStartElement("soap", "Fault", SoapNamespace);
								xw.WriteElementString("faultcode", "soap:Server");
								xw.WriteElementString("faultstring", (ex.InnerException ?? ex).Message);
								xw.WriteEndElement();
							}
							xw.WriteEndElement();
							xw.WriteEndElement();
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("{0:HH:mm:ss} answer failed: {1}", DateTime.Now, ex.Message);
				}
			}
		}
		#endregion

		#region Operations
		public CertificateTokenResponse GetCertificateToken(string ApplicationKey, string ApplicationVersion, string PracticeKey, string CertificateKey, string Signature64)
		{
			CertificateTokenResponse r = new CertificateTokenResponse();
			X509Certificate2 cert = ClientCertificate(PracticeKey);
			if (cert == null || cert.GetCertHashString() != CertificateKey)
				r.CertificateStatus = CertificateStatus.InvalidCertificate;
			else if (!Verify(cert, Signature64, ApplicationKey, ApplicationVersion, PracticeKey, CertificateKey))
				r.CertificateStatus = CertificateStatus.InvalidSignature;
			else
			{
				Token t = new Token { PracticeKey = PracticeKey, NextTokenUseIndex = _Random.Next(1, 1000), LastUse = DateTime.Now };
				r.CertificateToken = Guid.NewGuid().ToString("N");
				_Tokens[r.CertificateToken] = t;
				r.NextTokenUseIndex = t.NextTokenUseIndex;
				r.ExpirationDate = DateTime.Now.AddDays(1);
				r.CertificateTokenExpireWindow = (int)TokenWindow.TotalMinutes;
				r.CertificateStatus = CertificateStatus.Success;
			}
			r.UnsignedData = Unsigned("GetCertificateToken", PracticeKey);
			r.SignedData = Sign(r.UnsignedData);
			return r;
		}

		public StatusResponse InstallClientCertificate(string ApplicationKey, string PracticeKey, string CertificateKey, byte[] CertificateData, string OnlineID, string Password, string InstanceKey, string ApplicationVersion, string OSVersion, string Signature64)
		{
			StatusResponse r = new StatusResponse();
			X509Certificate2 cert = new X509Certificate2(CertificateData, PracticeKey);
			string sCredentials = Path.Combine(_DataFolder, "credentials.txt");
			if (!File.Exists(sCredentials) || !File.ReadAllLines(sCredentials).Contains(OnlineID + " " + Password))
				r.CertificateStatus = CertificateStatus.InvalidCredentials;
			else if (cert.GetCertHashString() != CertificateKey)
				r.CertificateStatus = CertificateStatus.InvalidCertificate;
			else if (!Verify(cert, Signature64, ApplicationKey, PracticeKey, CertificateKey, InstanceKey))
				r.CertificateStatus = CertificateStatus.InvalidSignature;
			else
			{
				File.WriteAllBytes(Path.Combine(Folder(PracticeKey, null), "client.cer"), cert.Export(X509ContentType.Cert));
				r.CertificateStatus = CertificateStatus.Success;
			}
			r.UnsignedData = Unsigned("InstallClientCertificate", PracticeKey);
			r.SignedData = Sign(r.UnsignedData);
			return r;
		}

		public ConfigurationResponse GetConfiguration(TokenUse tu)
		{
			ConfigurationResponse r = new ConfigurationResponse();
			Token t = Use(r, tu);
			if (t != null)
			{
				string sFrequency = Path.Combine(Folder(t.PracticeKey, null), "PollingFrequency.txt");
				r.WebServiceUrl = _Url;
				r.PollingFrequency = File.Exists(sFrequency) ? int.Parse(File.ReadAllText(sFrequency)) : 1;
				r.RecurringCommandList = Directory.GetFiles(Folder(t.PracticeKey, "Tasks"), "*.xml").OrderBy(o => o).Select(o => Encrypt(t.PracticeKey, o)).ToArray();
			}
			return Signed(r, "GetConfiguration", t);
		}

		public CommandListResponse GetNewCommands(TokenUse tu)
		{
			CommandListResponse r = new CommandListResponse();
			Token t = Use(r, tu);
			if (t != null)
				r.CommandList = NextCommand(t.PracticeKey);
			return Signed(r, "GetNewCommands", t);
		}

		public CommandParameterResponse GetCommandParameters(TokenUse tu, string sCommandCode)
		{
			CommandParameterResponse r = new CommandParameterResponse();
			Token t = Use(r, tu);
			if (t != null)
				r.ParameterList = Directory.GetFiles(Folder(t.PracticeKey, Path.Combine("Parameters", sCommandCode)), "*.xml")
					.OrderBy(o => o)
					.Select(o => new ParameterInfo { ParameterText = Encrypt(t.PracticeKey, o).CommandText })
					.ToArray();
			return Signed(r, "GetCommandParameters", t);
		}

		public CommandListResponse AddCommandResult(TokenUse tu, string sCommandCode, bool fSucceeded, string sResultText)
		{
			CommandListResponse r = new CommandListResponse();
			Token t = Use(r, tu);
			if (t != null)
			{
				// A folder monitor does not run the commands of its answers, so none go with them.
				r.CommandList = SaveResult(t.PracticeKey, sCommandCode, fSucceeded, sResultText) ? new CommandInfo[0] : NextCommand(t.PracticeKey);
			}
			return Signed(r, "AddCommandResult", t);
		}
		#endregion

		#region Tokens and signatures
		/// <summary>
		/// Checks a token use: the token must be known and recently used, and the use must carry the
		/// index this server handed out last, signed by the practice's client certificate.
		/// </summary>
		private Token Use(MethodResponse r, TokenUse tu)
		{
			Token t;
			if (tu == null || tu.CertificateToken == null || !_Tokens.TryGetValue(tu.CertificateToken, out t))
				r.MethodStatus = MethodStatus.SecurityTokenInvalid;
			else if (DateTime.Now - t.LastUse > TokenWindow)
				r.MethodStatus = MethodStatus.SecurityTokenExpired;
			else if (tu.TokenUseIndex != t.NextTokenUseIndex || !Verify(ClientCertificate(t.PracticeKey), tu.Signature64, tu.CertificateToken, tu.TokenUseIndex.ToString()))
				r.MethodStatus = MethodStatus.SecurityTokenInvalid;
			else
			{
				t.NextTokenUseIndex += _Random.Next(1, 10);
				t.LastUse = DateTime.Now;
				r.NextTokenUseIndex = t.NextTokenUseIndex;
				r.MethodStatus = MethodStatus.Success;
				return t;
			}
			return null;
		}

		private T Signed<T>(T r, string sOperation, Token t) where T : SignedResponse
		{
			r.UnsignedData = Unsigned(sOperation, (t == null) ? null : t.PracticeKey);
			r.SignedData = Sign(r.UnsignedData);
			return r;
		}

		private static string Unsigned(string sOperation, string sPracticeKey)
		{
			return string.Format("{0},{1},{2:o}", sOperation, sPracticeKey, DateTime.UtcNow);
		}

		private string Sign(string sUnsignedData)
		{
			return Convert.ToBase64String(_Key.SignData(Encoding.ASCII.GetBytes(sUnsignedData), new SHA1CryptoServiceProvider()));
		}

		private static bool Verify(X509Certificate2 cert, string sSignature64, params string[] values)
		{
			byte[] rgbData = Encoding.UTF8.GetBytes(string.Join(",", values));
			return ((RSACryptoServiceProvider)cert.PublicKey.Key).VerifyData(rgbData, new SHA1CryptoServiceProvider(), Convert.FromBase64String(sSignature64));
		}
		#endregion

		#region Data folder
		private string Folder(string sPracticeKey, string sSubFolder)
		{
			return Directory.CreateDirectory(Path.Combine(_DataFolder, sPracticeKey, sSubFolder ?? "")).FullName;
		}

		private X509Certificate2 ClientCertificate(string sPracticeKey)
		{
			string sFile = Path.Combine(_DataFolder, sPracticeKey, "client.cer");
			return File.Exists(sFile) ? new X509Certificate2(sFile) : null;
		}

		private CommandInfo Encrypt(string sPracticeKey, string sFile)
		{
			RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)ClientCertificate(sPracticeKey).PublicKey.Key;
			return new CommandInfo
			{
				CommandCode = Path.GetFileNameWithoutExtension(sFile),
				CommandText = Convert.ToBase64String(CryptoProvider.Encrypt(File.ReadAllBytes(sFile), rsa))
			};
		}

		private CommandInfo[] NextCommand(string sPracticeKey)
		{
			string sFile = Directory.GetFiles(Folder(sPracticeKey, "Commands"), "*.xml").OrderBy(o => o).FirstOrDefault();
			if (sFile == null)
				return new CommandInfo[0];
			CommandInfo ci = Encrypt(sPracticeKey, sFile);
			string sSent = Path.Combine(Folder(sPracticeKey, "Sent"), Path.GetFileName(sFile));
			File.Delete(sSent);
			File.Move(sFile, sSent);
			return new[] { ci };
		}

		/// <summary>
		/// Writes a result as text, a DataSet as XML, log entries as text lines or files as files,
		/// by the command that was handed out under its code; true for the files of a folder monitor.
		/// </summary>
		private bool SaveResult(string sPracticeKey, string sCommandCode, bool fSucceeded, string sResultText)
		{
			byte[] rgbResult;
			using (GZipStream gz = new GZipStream(new MemoryStream(CryptoProvider.Decrypt(Convert.FromBase64String(sResultText), _Key)), CompressionMode.Decompress))
			using (MemoryStream ms = new MemoryStream())
			{
				gz.CopyTo(ms);
				rgbResult = ms.ToArray();
			}

			string sName = Path.Combine(Folder(sPracticeKey, "Results"), string.Format("{0}-{1:yyyyMMdd-HHmmssfff}-{2}", sCommandCode, DateTime.Now, fSucceeded ? "succeeded" : "failed"));
			string sCommand = new[] { "Sent", "Tasks" }.Select(o => Path.Combine(_DataFolder, sPracticeKey, o, sCommandCode + ".xml")).FirstOrDefault(File.Exists);
			CommandBase cb = (sCommand == null) ? null : CommandBase.Deserialize(File.ReadAllBytes(sCommand));
			bool fTask = cb is TaskBase;
			if (fTask)
				cb = ((TaskBase)cb).Command;

			if (fSucceeded && cb is CommandDatabase)
			{
				DataSetWrapper dsw = Serializer.Deserialize<DataSetWrapper>(new MemoryStream(rgbResult));
				dsw.GetDataSet().WriteXml(sName + ".xml", XmlWriteMode.IgnoreSchema);
			}
			else if (fSucceeded && cb is CommandGetLogEntries)
			{
				List<EventEntry> eel = Serializer.Deserialize<List<EventEntry>>(new MemoryStream(rgbResult));
				File.WriteAllLines(sName + ".txt", eel.Select(o => string.Format("{0:o} {1} {2}: {3}", o.TimeGenerated, o.EntryType, o.Index, o.Message)));
			}
			else if (fSucceeded && fTask && cb is CommandFolderMonitor)
			{
				List<FileInfo> lFileInfo = Serializer.Deserialize<List<FileInfo>>(new MemoryStream(rgbResult));
				Directory.CreateDirectory(sName);
				foreach (FileInfo fi in lFileInfo)
				{
					string sFile = Path.Combine(sName, fi.Filename);
					File.WriteAllBytes(sFile, fi.ContentData);
					File.SetLastWriteTime(sFile, fi.LastModifiedDate);
				}
				return true;
			}
			else
				File.WriteAllText(sName + ".txt", Encoding.UTF8.GetString(rgbResult));
			return false;
		}
		#endregion
	}
}
