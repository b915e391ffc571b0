/*
 * Reads the release manifest from the base address (HW_UPDATE_BASE_URL, else a fixed one) and checks its size, media type and fields.
 * It then turns the manifest into an UpdateRelease whose setup and package addresses must exactly
 * match addresses built from the version. DownloadPackageAsync streams the package into an
 * existing file and enforces the manifest's byte count and SHA-256. Both network methods use
 * CreateRequest and the same timeout pattern: a timer aborts the request, and the resulting
 * WebException becomes a TimeoutException or an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace HWActionGroupUpdateChecker {
 /// <summary>
 /// Built only by ParseUpdatePackage, so Url equals the expected address and SizeBytes is between 1
 /// byte and 25 MiB.
 /// </summary>
 sealed class UpdatePackage {
  internal readonly string Url;
  internal readonly string Sha256;
  internal readonly long SizeBytes;
  internal UpdatePackage(string url,string sha256,long sizeBytes){Url=url;Sha256=sha256;SizeBytes=sizeBytes;}
 }

 sealed class UpdateRelease {
  internal readonly string VersionText;
  internal readonly Version Version;
  /// <summary>
  /// Package is null when the manifest has no updatePackage entry.
  /// </summary>
  internal readonly UpdatePackage Package;
  internal UpdateRelease(string versionText,Version version,UpdatePackage package){VersionText=versionText;Version=version;Package=package;}
 }

 static class UpdateFeed {
  /// <summary>
  /// HW_UPDATE_BASE_URL, when set, points the feed at another server, such as the stand-in under stubs/update-server.
  /// </summary>
  static readonly string BaseUrl=Environment.GetEnvironmentVariable("HW_UPDATE_BASE_URL") ?? "https://updates.example/updates/hw-action-group/";
  /// <summary>
  /// This 16 KiB limit caps the Content-Length header, the bytes actually read and the serializer's
  /// MaxJsonLength.
  /// </summary>
  const int MaxManifestBytes=16*1024;
  const int ManifestTimeoutMilliseconds=12000;
  const int PackageTimeoutMilliseconds=120000;
  const long MaxPackageBytes=25L*1024*1024;
  /// <summary>
  /// The major part is up to nine digits with no leading zero, which keeps it within int range, and
  /// the minor part is exactly two digits. So "3.07" passes, while "3.7" and "03.07" fail, and
  /// Version ranks "3.07" (minor 7) below "3.10" (minor 10).
  /// </summary>
  static readonly Regex VersionPattern=new Regex(@"\A(?:0|[1-9][0-9]{0,8})\.[0-9]{2}\z");
  static readonly Regex HashPattern=new Regex(@"\A[0-9a-fA-F]{64}\z");
  internal static bool TryParseVersion(string text,out Version version) {
   version=null;
   // The null check comes before IsMatch because IsMatch throws on null, and callers pass the
   // result of an "as string" cast.
   return text!=null && VersionPattern.IsMatch(text) && Version.TryParse(text,out version);
  }

  internal static async Task<UpdateRelease> ReadLatestAsync() {
   HttpWebRequest request=CreateRequest(BaseUrl+"latest.json","application/json");
   // The timer aborts the request after 12 seconds, covering the connection, and its token also
   // cancels each ReadAsync.
   using(CancellationTokenSource timeout=new CancellationTokenSource(ManifestTimeoutMilliseconds))
   using(timeout.Token.Register(request.Abort))
   try {
    using(HttpWebResponse response=(HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false)) {
     if(response.StatusCode!=HttpStatusCode.OK) throw new InvalidDataException("更新服务器没有返回版本清单。");
     string contentType=response.ContentType ?? string.Empty;
     // Parameters after ";" are dropped, so "application/json; charset=utf-8" is accepted.
     string mediaType=contentType.Split(';')[0].Trim();
     if(!string.Equals(mediaType,"application/json",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新服务器没有返回有效的版本清单。");
     // An unknown length is reported as -1 and passes here, but the read loop below still enforces
     // the limit.
     if(response.ContentLength>MaxManifestBytes) throw new InvalidDataException("版本清单过大。");
     using(Stream input=response.GetResponseStream())
     using(MemoryStream bytes=new MemoryStream()) {
      byte[] buffer=new byte[4096];
      int read;
      while((read=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0) {
       // The limit is checked before each write, so the buffer never grows past 16 KiB.
       if(bytes.Length+read>MaxManifestBytes) throw new InvalidDataException("版本清单过大。");
       bytes.Write(buffer,0,read);
      }
      // This encoder throws on invalid UTF-8 instead of substituting characters, and a leading BOM
      // is removed before parsing.
      string json=new UTF8Encoding(false,true).GetString(bytes.ToArray()).TrimStart('\uFEFF');
      return ParseManifest(json);
     }
    }
   } catch(WebException ex) {
    if(ex.Response!=null) ex.Response.Close();
    // An abort caused by the timer shows up as a WebException, and the token's state tells it
    // apart from other network failures.
    if(timeout.IsCancellationRequested) throw new TimeoutException("连接更新服务器超时，请稍后重试。",ex);
    throw new IOException("无法连接更新服务器，请检查网络后重试。",ex);
   }
  }

  static HttpWebRequest CreateRequest(string url,string acceptedTypes) {
   HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url);
   request.Accept=acceptedTypes;
   // A 3xx response comes back without being followed and then fails the callers' OK status check.
   request.AllowAutoRedirect=false;
   request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.BypassCache);
   return request;
  }

  internal static UpdateRelease ParseManifest(string json) {
   JavaScriptSerializer serializer=new JavaScriptSerializer();
   serializer.MaxJsonLength=MaxManifestBytes;
   serializer.RecursionLimit=8;
   Dictionary<string,object> values;
   // A top-level array or scalar gives null, which then fails the version check below.
   try {values=serializer.DeserializeObject(json) as Dictionary<string,object>;}
   catch(ArgumentException ex) {throw new InvalidDataException("无法读取网站上的版本清单。",ex);}
   catch(InvalidOperationException ex) {throw new InvalidDataException("无法读取网站上的版本清单。",ex);}
   object versionValue;
   Version version;
   if(values==null || !values.TryGetValue("version",out versionValue) || !TryParseVersion(versionValue as string,out version)) throw new InvalidDataException("网站上的版本号格式无效。");
   string versionText=(string)versionValue;
   // For version "3.10", downloadUrl must equal the base address plus
   // "releases/hw-action-group-3.10-setup.exe", compared by ordinal.
   string expectedDownloadUrl=BaseUrl+"releases/hw-action-group-"+versionText+"-setup.exe";
   object downloadValue;
   if(!values.TryGetValue("downloadUrl",out downloadValue) || !string.Equals(downloadValue as string,expectedDownloadUrl,StringComparison.Ordinal)) throw new InvalidDataException("网站上的安装包地址无效。");
   object sha256Value, sizeValue;
   // The setup file's hash and size are checked here but not stored in the release. Only int or
   // long numbers count as integer sizes, so fractional numbers and strings are rejected.
   if(!values.TryGetValue("sha256",out sha256Value) || !(sha256Value is string) || !HashPattern.IsMatch((string)sha256Value)
    || !values.TryGetValue("sizeBytes",out sizeValue) || (!(sizeValue is int) && !(sizeValue is long) || Convert.ToInt64(sizeValue)<=0)) throw new InvalidDataException("网站上的安装包信息不完整。");
   object packageValue;
   UpdatePackage package=null;
   // The package entry is optional, but if it is present and invalid the whole manifest is
   // rejected.
   if(values.TryGetValue("updatePackage",out packageValue)) {
    string expectedPackageUrl=BaseUrl+"releases/hw-action-group-"+versionText+"-update.zip";
    package=ParseUpdatePackage(packageValue,expectedPackageUrl);
   }
   return new UpdateRelease(versionText,version,package);
  }

  static UpdatePackage ParseUpdatePackage(object value,string expectedUrl) {
   Dictionary<string,object> package=value as Dictionary<string,object>;
   object urlValue; object sha256Value; object sizeValue;
   if(package==null || !package.TryGetValue("url",out urlValue) || !string.Equals(urlValue as string,expectedUrl,StringComparison.Ordinal)
    || !package.TryGetValue("sha256",out sha256Value) || !(sha256Value is string) || !HashPattern.IsMatch((string)sha256Value)
    || !package.TryGetValue("sizeBytes",out sizeValue) || (!(sizeValue is int) && !(sizeValue is long))) throw new InvalidDataException("网站上的更新包信息无效。");
   long size=Convert.ToInt64(sizeValue);
   // For example, 26214400 bytes (25 MiB) passes, while 26214401 bytes fails.
   if(size<=0 || size>MaxPackageBytes) throw new InvalidDataException("网站上的更新包大小超出允许范围。");
   return new UpdatePackage(expectedUrl,(string)sha256Value,size);
  }

  /// <summary>
  /// zipPath must already exist, because FileMode.Open does not create it, and it is held
  /// exclusively while the download is written from position 0.
  /// </summary>
  internal static async Task DownloadPackageAsync(UpdatePackage package,string zipPath,IProgress<int> progress) {
   HttpWebRequest request=CreateRequest(package.Url,"application/zip, application/octet-stream");
   using(CancellationTokenSource timeout=new CancellationTokenSource(PackageTimeoutMilliseconds))
   using(timeout.Token.Register(request.Abort))
   try {
    using(HttpWebResponse response=(HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false)) {
     if(response.StatusCode!=HttpStatusCode.OK) throw new IOException("更新服务器无法提供这个版本，请稍后重试。");
     // A length of -1 means the size is unknown, so the check waits until after the read loop.
     if(response.ContentLength>=0 && response.ContentLength!=package.SizeBytes) throw new InvalidDataException("更新包大小与发布清单不一致。");
     using(Stream input=response.GetResponseStream())
     using(FileStream output=new FileStream(zipPath,FileMode.Open,FileAccess.ReadWrite,FileShare.None,64*1024,true)) {
      long written=0;
      int previousPercent=0;
      byte[] buffer=new byte[64*1024];
      int read;
      while((read=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0) {
       written+=read;
       // A stream longer than promised stops before the extra bytes are written.
       if(written>package.SizeBytes) throw new InvalidDataException("更新包实际大小超出发布清单。");
       await output.WriteAsync(buffer,0,read,timeout.Token).ConfigureAwait(false);
       // For a 1000-byte package, 250 bytes read gives 25. Progress is reported only when the
       // percentage changes, so 0 is never reported and 100 comes with the last chunk.
       int percent=(int)(written*100/package.SizeBytes);
       if(percent!=previousPercent) {progress.Report(percent);previousPercent=percent;}
      }
      // This catches a connection that ends before the promised byte count has arrived.
      if(written!=package.SizeBytes) throw new InvalidDataException("更新包下载不完整，请重试。");
      await output.FlushAsync(timeout.Token).ConfigureAwait(false);
      // The file is rewound and hashed from the start, and the hex result is compared with the
      // manifest without regard to case.
      output.Position=0;
      using(SHA256 sha=SHA256.Create()) {
       string actual=BitConverter.ToString(sha.ComputeHash(output)).Replace("-","");
       if(!string.Equals(actual,package.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包校验失败，请重试。");
      }
     }
    }
   } catch(WebException ex) {
    if(ex.Response!=null) ex.Response.Close();
    if(timeout.IsCancellationRequested) throw new TimeoutException("下载更新超时，请重试。",ex);
    throw new IOException("下载更新失败，请检查网络后重试。",ex);
   } catch(IOException ex) {
    if(timeout.IsCancellationRequested) throw new TimeoutException("下载更新超时，请重试。",ex);
    throw;
   }
  }
 }
}
