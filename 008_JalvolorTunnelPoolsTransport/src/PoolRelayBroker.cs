/*
 * Brokers traffic between pool frontends and backend peers over a TLS listener. Each applied
 * deployment becomes a Runtime keyed by frontend id and by deployment id. The Runtime tracks
 * connected peers, live flow counts, source and session affinity, UDP associations and rate gates
 * under one lock. An incoming connection authenticates with TLS and then sends a JSON binding.
 * Depending on that binding, the connection joins the adaptive relay, serves an ingress or control
 * request, or registers a multiplexed backend peer that streams heartbeats. The TryRelay methods
 * lease a backend from a Runtime, open a channel to that peer and copy traffic, while a
 * five-second loop expires idle state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Nerdbank.Streams;

namespace Jalvolor.TunnelPools.Transport;

public sealed class PoolRelayBroker:IAsyncDisposable
{
 readonly X509Certificate2 certificate;
 readonly TcpListener listener;
 /// <summary>
 /// Keyed by frontend id with ordinal comparison; the same Runtime objects also appear in
 /// deployments under their deployment id.
 /// </summary>
 readonly ConcurrentDictionary<string,Runtime>pools=new(StringComparer.Ordinal);
 readonly Task acceptLoop;
 readonly Task cleanupLoop;
 readonly ConcurrentDictionary<Guid,Runtime>deployments=new();
 readonly CancellationTokenSource lifetime=new();
 /// <summary>
 /// Caps connections that have not yet finished authentication at 128; each accepted socket holds
 /// one slot until its handshake succeeds or the connection ends.
 /// </summary>
 readonly SemaphoreSlim handshakes=new(128,128);
 readonly AdaptiveTransportRelay adaptive;
 /// <summary>
 /// Reads the bound port, so it reports the real port when the endpoint asked for port 0.
 /// </summary>
 public int Port=>((IPEndPoint)listener.LocalEndpoint).Port;
 public AdaptiveTransportSnapshot AdaptiveSnapshot=>adaptive.Snapshot;
 public Action<string,long,long>? IngressTraffic{get;set;}
 public Func<string,int,bool,CancellationToken,ValueTask>? IngressThrottle{get;set;}
 public Func<string,int>? ConnectionLimit{get;set;}
 public Action<Exception>? ConnectionFailed{get;set;}
 public string CertificateSha256=>certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);
 public PoolRelayBroker(IPEndPoint endpoint,X509Certificate2 certificate,AdaptiveTransportOptions? adaptiveOptions=null)
 {
  // Without options, the adaptive relay is limited to 4096 connections.
  adaptive=new(adaptiveOptions??new(){MaxConnections=4096});
  this.certificate=certificate;
  listener=new(endpoint);
  // Dual mode lets an IPv6 listener also accept IPv4 clients, which then appear as IPv4-mapped
  // addresses.
  if(endpoint.AddressFamily==AddressFamily.InterNetworkV6)listener.Server.DualMode=true;
  listener.Server.ExclusiveAddressUse=true;
  listener.Start(512);
  // Both background loops start here and run until DisposeAsync cancels lifetime and awaits them.
  acceptLoop=AcceptAsync(lifetime.Token);
  cleanupLoop=CleanupAsync(lifetime.Token);
 }
 /// <summary>
 /// Throws ArgumentException from validation before any state changes, so a rejected deployment
 /// leaves the broker untouched.
 /// </summary>
 public void Apply(PoolDeployment deployment)
 {
  ValidateDeployment(deployment);
  ApplyValidated(deployment);
 }
 /// <summary>
 /// Requires a definition with no validation errors and a non-empty deployment id. The frontend id
 /// must be non-blank and at most 80 characters, and MaxConnections must be 1 to 1,000,000. There
 /// must be exactly one grant per defined backend, with distinct backend ids, a non-empty
 /// generation, epoch at least 1, and a backend id present in the definition.
 /// </summary>
 public static void ValidateDeployment(PoolDeployment deployment)
 {
  if(PoolValidation.Validate(deployment.Definition).Count!=0||deployment.DeploymentId==Guid.Empty||
   string.IsNullOrWhiteSpace(deployment.FrontendId)||deployment.FrontendId.Length>80||deployment.MaxConnections<1||deployment.MaxConnections>1000000||
   !PoolSecrets.Equal(deployment.IngressSecret,deployment.IngressSecret)||deployment.Grants.Length!=deployment.Definition.Backends.Length||
   deployment.Grants.Select(x=>x.BackendId).Distinct().Count()!=deployment.Grants.Length||
   deployment.Grants.Any(x=>x.Generation==Guid.Empty||x.Epoch<1||!PoolSecrets.Equal(x.Secret,x.Secret)||
   !deployment.Definition.Backends.Any(b=>b.BackendId==x.BackendId)))throw new ArgumentException("Invalid pool deployment.");
 }
 /// <summary>
 /// The lock on pools makes the lookup and both inserts atomic, so two deployments for one frontend
 /// cannot both create runtimes.
 /// </summary>
 void ApplyValidated(PoolDeployment deployment)
 {
  lock(pools)
  {
   if(pools.TryGetValue(deployment.FrontendId,out var existing))
   {
    // A known frontend forwards to Runtime.Apply, which throws if the deployment or tunnel
    // identity differs.
    existing.Apply(deployment);
    return;
   }
   // A new frontend may not reuse a deployment id already bound to another frontend.
   if(deployments.ContainsKey(deployment.DeploymentId))
    throw new ArgumentException("Duplicate deployment identity.");
   // The limit callback runs on every Acquire rather than once here; with no callback it yields 0,
   // which Acquire treats as no extra limit.
   var runtime=new Runtime(deployment,()=>ConnectionLimit?.Invoke(deployment.FrontendId)??0);
   pools[deployment.FrontendId]=runtime;deployments[deployment.DeploymentId]=runtime;
  }
 }
 /// <summary>
 /// Returns null for an unknown frontend.
 /// </summary>
 public PoolRuntimeStatus? Status(string frontendId)
 {
  return pools.TryGetValue(frontendId,out var runtime)?new(runtime.Configuration.DeploymentId,runtime.Configuration.Definition.TunnelId,runtime.Pool.Version,runtime.Configuration.AcceptNewConnections,runtime.Pool.GetStatus())
  {OwnsFrontend=runtime.Configuration.OwnsFrontend,IngressReady=runtime.IngressReady,HttpPorts=runtime.HttpPorts}:null;
 }
 public bool Owns(string frontendId)=>pools.TryGetValue(frontendId,out var runtime)&&runtime.Configuration.OwnsFrontend;
 /// <summary>
 /// Returns false only when the frontend is unknown or not owned. It returns true even when no
 /// lease could be taken and the client was not relayed.
 /// </summary>
 public async Task<bool>TryRelayTcpAsync(string frontendId,Stream client,IPEndPoint source,CancellationToken ct,Action<long,long>? traffic=null,Func<int,bool,CancellationToken,ValueTask>? throttle=null)
 {
  if(!pools.TryGetValue(frontendId,out var runtime)||!runtime.Configuration.OwnsFrontend)return false;
  using var flow=runtime.Acquire(source);
  if(flow==null)return true;
  // Linking the lease token lets Runtime.Apply end this copy when it aborts existing connections.
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct,flow.Token);
  using var backend=await runtime.OpenAsync(flow.Backend,"tcp",source,deadline.Token).ConfigureAwait(false);
  // Each chunk waits on the pool's own rate gate first, then on the caller's throttle if one was
  // given.
  await PoolWire.CopyDuplexAsync(client,backend,deadline.Token,
   traffic,
   async(bytes,upload,token)=>{await runtime.Throttle(bytes,upload,token);if(throttle!=null)await throttle(bytes,upload,token);}
  ).ConfigureAwait(false);
  return true;
 }
 public async Task<bool>TryRelayDatagramAsync(string frontendId,IPEndPoint source,ReadOnlyMemory<byte>payload,Func<ReadOnlyMemory<byte>,IPEndPoint,CancellationToken,ValueTask>reply,CancellationToken ct,Action<long,long>? traffic=null,Guid backendId=default)
 {
  if(!pools.TryGetValue(frontendId,out var runtime)||!runtime.Configuration.OwnsFrontend)return false;
  await runtime.DatagramAsync(source,payload,reply,ct,traffic,backendId).ConfigureAwait(false);
  return true;
 }
 public void StopDatagram(string frontendId,IPEndPoint source)
 {
  if(pools.TryGetValue(frontendId,out var runtime))runtime.StopDatagram(source);
 }
 /// <summary>
 /// Only protocol types 13 and 14 are accepted here. The affinity string, when given, keeps later
 /// requests with the same value on the same backend for ten minutes. selected reports which
 /// backend was leased before the channel is opened.
 /// </summary>
 public async Task<bool>TryRelayProxyAsync(string frontendId,Stream client,PoolStreamRequest request,string? affinity,CancellationToken ct,Action<long,long>? traffic=null,Func<int,bool,CancellationToken,ValueTask>? throttle=null,Action<Guid>? selected=null)
 {
  if(!pools.TryGetValue(frontendId,out var runtime)||!runtime.Configuration.OwnsFrontend)return false;
  var tunnelProtocol=runtime.Configuration.Definition.ProtocolType;
  if(tunnelProtocol!=13 && tunnelProtocol!=14)throw new InvalidDataException("Not a shared proxy pool.");
  // IPAddress.Parse throws on a malformed source address, so such a request fails before any lease
  // is taken.
  var source=new IPEndPoint(IPAddress.Parse(request.SourceAddress),request.SourcePort);
  using var flow=runtime.Acquire(source,affinity:affinity);
  if(flow==null)return true;
  selected?.Invoke(flow.Backend.BackendId);
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct,flow.Token);
  using var backend=await runtime.OpenAsync(flow.Backend,request,deadline.Token).ConfigureAwait(false);
  await PoolWire.CopyDuplexAsync(client,backend,deadline.Token,
   traffic,
   async(bytes,upload,token)=>{await runtime.Throttle(bytes,upload,token);if(throttle!=null)await throttle(bytes,upload,token);}
  ).ConfigureAwait(false);
  return true;
 }
 /// <summary>
 /// Wait(0) never blocks: when all 128 handshake slots are taken, the new socket is closed at once.
 /// ConnectAsync is not awaited and reports its own failures through ConnectionFailed.
 /// </summary>
 async Task AcceptAsync(CancellationToken ct)
 {
  try
  {
   while(!ct.IsCancellationRequested)
   {
    var socket=await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
    if(!handshakes.Wait(0)){socket.Dispose();continue;}
    _=ConnectAsync(socket,ct);
   }
  }
  catch(OperationCanceledException)when(ct.IsCancellationRequested){}
  catch(SocketException)when(ct.IsCancellationRequested){}
 }
 /// <summary>
 /// Serves one inbound connection through one of four paths: adaptive data, ingress control,
 /// ingress flow, or backend peer registration. releasedPreAuth ensures the handshake slot is
 /// released exactly once, either at the point a path authenticates or in finally.
 /// </summary>
 async Task ConnectAsync(TcpClient socket,CancellationToken ct)
 {
  bool releasedPreAuth=false;
  BackendConnect? pendingBinding=null;
  Peer? peer=null;
  Runtime? runtime=null;
  try
  {
   using(socket)
   using(var authentication=CancellationTokenSource.CreateLinkedTokenSource(ct))
   {
    // The 10-second budget covers TLS, reading the binding, and for ingress flows also opening the
    // backend channel.
    socket.NoDelay=true;authentication.CancelAfter(TimeSpan.FromSeconds(10));
    await using var tls=new SslStream(socket.GetStream(),leaveInnerStreamOpen:false);
    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions{ServerCertificate=certificate},authentication.Token).ConfigureAwait(false);
    var binding=await PoolWire.ReadJsonAsync<BackendConnect>(tls,authentication.Token).ConfigureAwait(false);
    pendingBinding=binding;
    // An adaptive data connection must carry no ingress request and must match a grant. After that
    // it runs on the broker lifetime token only, without the 10-second limit.
    if(binding.Adaptive is {Data:true})
    {
     if(binding.Ingress!=null||!deployments.TryGetValue(binding.DeploymentId,out runtime)||!runtime.Authorize(binding))return;
     handshakes.Release();releasedPreAuth=true;
     await adaptive.AcceptAsync(binding,tls,socket,ct).ConfigureAwait(false);
     return;
    }
    var request=binding.Ingress;
    if(request!=null)
    {
     // The ingress path needs the deployment's ingress secret, a parseable source address, a port
     // in 0..65535 and one of three kinds.
     if(!deployments.TryGetValue(binding.DeploymentId,out runtime)||
      !PoolSecrets.Equal(runtime.Configuration.IngressSecret,binding.Secret)||
      !IPAddress.TryParse(request.SourceAddress,out var address)||
      request.SourcePort<0||request.SourcePort>65535||request.Kind is not("tcp"or"udp"or"control"))return;
     if(request.Kind=="control")
     {
      if(runtime.Configuration.ExpiresUtc<=DateTime.UtcNow)return;
      // The true acknowledgement is sent only while the deployment is unexpired; ControlAsync then
      // rechecks expiry and secret on every round.
      await PoolWire.WriteJsonAsync(tls,true,authentication.Token).ConfigureAwait(false);
      handshakes.Release();releasedPreAuth=true;
      await runtime.ControlAsync(tls,binding.Secret,ct).ConfigureAwait(false);
      return;
     }
     if(!runtime.Configuration.OwnsFrontend)return;
     var source=new IPEndPoint(address,request.SourcePort);
     // binding.BackendId pins the lease. An empty id lets the pool choose, but a non-empty id
     // never falls back to another backend.
     using var lease=runtime.Acquire(source,binding.BackendId);
     // false tells the caller no capacity or backend was available.
     if(lease==null){await PoolWire.WriteJsonAsync(tls,false,authentication.Token).ConfigureAwait(false);return;}
     // The backend channel is opened before true is written, so true means the flow is ready to
     // carry data.
     using var backend=await runtime.OpenAsync(lease.Backend,request,authentication.Token).ConfigureAwait(false);
     await PoolWire.WriteJsonAsync(tls,true,authentication.Token).ConfigureAwait(false);
     handshakes.Release();releasedPreAuth=true;
     var frontend=runtime.Configuration.FrontendId;
     // Traffic runs on the broker and lease tokens rather than the 10-second authentication token.
     using var operation=CancellationTokenSource.CreateLinkedTokenSource(ct,lease.Token);
     // UDP uses packet framing and stops once the leased backend is no longer current and ready or
     // the deployment expires.
     if(request.Kind=="udp")await PoolWire.CopyPacketsDuplexAsync(tls,backend,()=>lease.Backend.IsCurrentAndReady&&runtime.Configuration.ExpiresUtc>DateTime.UtcNow,operation.Token,(up,down)=>IngressTraffic?.Invoke(frontend,up,down),async(bytes,upload,token)=>{await runtime.Throttle(bytes,upload,token);if(IngressThrottle!=null)await IngressThrottle(frontend,bytes,upload,token);}).ConfigureAwait(false);
     else await PoolWire.CopyDuplexAsync(tls,backend,operation.Token,(up,down)=>IngressTraffic?.Invoke(frontend,up,down),async(bytes,upload,token)=>{await runtime.Throttle(bytes,upload,token);if(IngressThrottle!=null)await IngressThrottle(frontend,bytes,upload,token);}).ConfigureAwait(false);
     return;
    }
    if(!deployments.TryGetValue(binding.DeploymentId,out runtime)||!runtime.Authorize(binding))return;
    await PoolWire.WriteJsonAsync(tls,true,authentication.Token).ConfigureAwait(false);
    // Only a successfully authorized backend peer reaches the multiplexing stream.
    await using var mux=await MultiplexingStream.CreateAsync(tls,new(){ProtocolMajorVersion=3},authentication.Token).ConfigureAwait(false);
    peer=new(binding.Generation,mux);
    // Register fails if the grant no longer matches or the pool refuses the registration;
    // otherwise it may replace an older peer for the same backend id.
    if(!runtime.Register(binding,peer))return;
    using var healthChannel=await mux.AcceptChannelAsync("health",authentication.Token).ConfigureAwait(false);
    // When the adaptive relay accepts this peer, the broker offers the negotiation channel and
    // continues only after the peer answers true.
    peer.Adaptive=adaptive.Register(binding);
    if(peer.Adaptive!=null)
    {
     using var dataChannel=await mux.OfferChannelAsync(AdaptiveTransportClient.Negotiation,authentication.Token).ConfigureAwait(false);
     using var channelStream=dataChannel.AsStream();
     if(!await PoolWire.ReadJsonAsync<bool>(channelStream,authentication.Token).ConfigureAwait(false))return;
    }
    handshakes.Release();releasedPreAuth=true;
    var health=healthChannel.AsStream();
    // Starting at 0 means the first heartbeat must carry sequence 1 or higher; for example 1, 2, 2
    // throws on the third report.
    long sequence=0;
    while(!ct.IsCancellationRequested)
    {
     using var heartbeat=CancellationTokenSource.CreateLinkedTokenSource(ct);
     // A peer silent for 20 seconds cancels the read, and the resulting exception ends the
     // connection through catch and finally.
     heartbeat.CancelAfter(TimeSpan.FromSeconds(20));
     var report=await PoolWire.ReadJsonAsync<PoolHeartbeat>(health,heartbeat.Token).ConfigureAwait(false);
     if(report.Sequence<=sequence)throw new InvalidDataException("Non-monotonic heartbeat.");
     sequence=report.Sequence;
     // An out-of-range port ends the session; 0 is kept but omitted by HttpPorts, which only lists
     // positive ports.
     if(report.HttpPort is<0 or>65535)break;
     peer.HttpPort=report.HttpPort;
     // Observe returns false once the grant is revoked or this peer has been replaced, which ends
     // the loop.
     if(!runtime.Observe(binding,peer,report.Ready))break;
    }
   }
  }
  catch(Exception ex)
  {
   ConnectionFailed?.Invoke(ex);
  }
  finally
  {
   // Only the backend-peer path sets both values. Disconnect ignores a peer that has already been
   // replaced, so an old connection closing does not evict its successor.
   if(pendingBinding!=null && peer!=null)runtime?.Disconnect(pendingBinding,peer);
   peer?.Adaptive?.Dispose();
   if(!releasedPreAuth)handshakes.Release();
   socket.Dispose();
  }
 }
 async Task CleanupAsync(CancellationToken ct)
 {
  try
  {
   using var timer=new PeriodicTimer(TimeSpan.FromSeconds(5));
   while(await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
    foreach(var item in pools.Values)item.ExpireFlows();
  }
  catch(OperationCanceledException)when(ct.IsCancellationRequested){}
 }
 /// <summary>
 /// Listener.Stop unblocks the pending accept. The runtimes are disposed before the loops are
 /// awaited so their flows and peers close first.
 /// </summary>
 public async ValueTask DisposeAsync()
 {
  lifetime.Cancel();
  listener.Stop();
  adaptive.Dispose();
  foreach (var runtime in pools.Values)
  {
   runtime.Dispose();
  }
  await Task.WhenAll(acceptLoop,cleanupLoop).ConfigureAwait(false);
  lifetime.Dispose();
 }
 /// <summary>
 /// HttpPort and Adaptive are written by the connection that owns the peer and read by Runtime
 /// under its gate.
 /// </summary>
 sealed record Peer(Guid Generation,MultiplexingStream Mux){public int HttpPort;public AdaptiveTransportRelay.Membership? Adaptive;}
 /// <summary>
 /// Holds the live state of one frontend's deployment. gate guards every dictionary and counter
 /// except queuedBytes, which is updated with Interlocked.
 /// </summary>
 sealed class Runtime:IDisposable
 {
  PoolDeployment configuration;
  readonly object gate=new();
  readonly Dictionary<Guid,Peer>peers=new();
  /// <summary>
  /// UDP associations keyed by the exact source endpoint, address and port.
  /// </summary>
  readonly Dictionary<IPEndPoint,DatagramFlow>flows=new();
  /// <summary>
  /// Keyed by source address with IPv4-mapped addresses normalized, so one client host keeps one
  /// backend across flows.
  /// </summary>
  readonly Dictionary<IPAddress,Affinity>socksAffinity=new();
  readonly Dictionary<string,(Guid Backend,long Seen)>sessions=new(StringComparer.Ordinal);
  /// <summary>
  /// Every lease carries this token; replacing the source cancels all existing flows at once while
  /// new leases get a fresh token.
  /// </summary>
  CancellationTokenSource running=new();
  readonly PoolRateGate uploadRate=new();
  readonly PoolRateGate downloadRate=new();
  /// <summary>
  /// Maps each open control stream to the pool version it last acknowledged.
  /// </summary>
  readonly Dictionary<Guid,long>controllers=new();
  /// <summary>
  /// A counter shared by every health observation so the pool sees strictly increasing sequence
  /// numbers.
  /// </summary>
  long healthSequence;
  int active;
  long queuedBytes;
  readonly Func<int>connectionLimit;
  internal ValueTask Throttle(int bytes,bool upload,CancellationToken ct)=>upload?uploadRate.WaitAsync(bytes,Configuration.UploadBytesPerSecond,ct):downloadRate.WaitAsync(bytes,Configuration.DownloadBytesPerSecond,ct);
  /// <summary>
  /// True when at least one control stream has acknowledged the pool's current version.
  /// </summary>
  internal bool IngressReady{get{lock(gate)return controllers.Values.Any(x=>x==Pool.Version);}}
  internal Dictionary<Guid,int>HttpPorts{get{lock(gate)return peers.Where(x=>x.Value.HttpPort>0).ToDictionary(x=>x.Key,x=>x.Value.HttpPort);}}
  internal BackendPool Pool{get;}
  internal PoolDeployment Configuration=>Volatile.Read(ref configuration);
  internal Runtime(PoolDeployment configuration,Func<int>connectionLimit){this.configuration=configuration;this.connectionLimit=connectionLimit;Pool=new(configuration.Definition);}
  /// <summary>
  /// Keeps deployment and tunnel identity fixed and ignores older versions. An equal version must
  /// match the current deployment in everything but ExpiresUtc. For example, re-applying version 5
  /// with only a later expiry serializes the same and is accepted as a renewal.
  /// </summary>
  internal void Apply(PoolDeployment next)
  {
   lock(gate)
   {
    if(next.DeploymentId!=configuration.DeploymentId||next.Definition.TunnelId!=configuration.Definition.TunnelId)
     throw new InvalidOperationException("An active frontend cannot change deployment identity.");
    if(next.Definition.Version<Pool.Version)return;
    if(next.Definition.Version==Pool.Version&&JsonSerializer.Serialize(next with{ExpiresUtc=default},PoolRuntimeProtocol.Json)!=JsonSerializer.Serialize(configuration with{ExpiresUtc=default},PoolRuntimeProtocol.Json))
     throw new InvalidOperationException("Conflicting deployment revision.");
    Pool.Apply(next.Definition);
    // Existing flows are cancelled only when this flag turns on, not on every apply while it stays
    // on.
    if(next.AbortExistingConnections && !configuration.AbortExistingConnections)
    {
     running.Cancel();running.Dispose();running=new();
    }
    // Peers whose backend id and generation no longer match a grant are reported unhealthy but
    // stay in peers until they disconnect.
    foreach(var stale in peers.Where(pair=>!next.Grants.Any(grant=>grant.BackendId==pair.Key&&grant.Generation==pair.Value.Generation)))
     Pool.Observe(new(stale.Key,stale.Value.Generation,++healthSequence,false));
    Volatile.Write(ref configuration,next);
   }
  }
  /// <summary>
  /// Every five seconds pushes a route snapshot valid for 20 seconds and expects the current
  /// version echoed back. A wrong echo, expiry or changed secret ends the loop, and each round must
  /// finish within 10 seconds.
  /// </summary>
  internal async Task ControlAsync(Stream stream,string secret,CancellationToken ct)
  {
   var id=Guid.NewGuid();
   try
   {
    while(!ct.IsCancellationRequested)
    {
     var current=Configuration;
     if(current.ExpiresUtc<=DateTime.UtcNow||!PoolSecrets.Equal(secret,current.IngressSecret))break;
     using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
     deadline.CancelAfter(TimeSpan.FromSeconds(10));
     await PoolWire.WriteJsonAsync(stream,new PoolHttpRoute(current.FrontendId,current.Definition,new PoolIngressEndpoint("",0,"",current.DeploymentId,""),current.OwnsFrontend,current.AcceptNewConnections,DateTime.UtcNow.AddSeconds(20),Pool.GetStatus())
     {HttpPorts=HttpPorts},deadline.Token).ConfigureAwait(false);
     var delivered=await PoolWire.ReadJsonAsync<long>(stream,deadline.Token).ConfigureAwait(false);
     if(delivered!=current.Definition.Version)return;
     lock(gate)controllers[id]=delivered;
     await Task.Delay(TimeSpan.FromSeconds(5),ct).ConfigureAwait(false);
    }
   }
   finally{lock(gate)controllers.Remove(id);}
  }
  /// <summary>
  /// Requires an unexpired deployment and a grant matching backend id, generation, epoch and secret
  /// together.
  /// </summary>
  internal bool Authorize(BackendConnect binding)
  {
   var deployment=Configuration;
   return deployment.ExpiresUtc>DateTime.UtcNow&&deployment.Grants.Any(grant=>grant.BackendId==binding.BackendId&&grant.Generation==binding.Generation&&grant.Epoch==binding.Epoch&&PoolSecrets.Equal(grant.Secret,binding.Secret));
  }
  internal bool Register(BackendConnect binding,Peer peer)
  {
   lock(gate)
   {
    if(!Authorize(binding)||!Pool.Register(new BackendRegistration(binding.BackendId,binding.Generation,Pool.Version,binding.Epoch)))return false;
    // The old peer's multiplexing stream is closed in the background; its heartbeat loop then
    // fails, and its Disconnect finds a different current peer.
    if(peers.TryGetValue(binding.BackendId,out var old))_=ClosePeerAsync(old);
    peers[binding.BackendId]=peer;
    // A new peer starts not ready until a heartbeat reports ready.
    Pool.Observe(new(binding.BackendId,binding.Generation,++healthSequence,false));
    return true;
   }
  }
  internal bool Observe(BackendConnect binding,Peer peer,bool ready)
  {
   lock(gate)return Authorize(binding)&&peers.TryGetValue(binding.BackendId,out var current)&&ReferenceEquals(peer,current)&&Pool.Observe(new(binding.BackendId,binding.Generation,++healthSequence,ready));
  }
  internal void Disconnect(BackendConnect binding,Peer peer)
  {
   lock(gate)
   {
    if(!peers.TryGetValue(binding.BackendId,out var current)||!ReferenceEquals(peer,current))return;
    peers.Remove(binding.BackendId);Pool.Observe(new(binding.BackendId,binding.Generation,++healthSequence,false));
   }
  }
  /// <summary>
  /// Returns null when new connections are off, the deployment has expired, or MaxConnections or
  /// the external limit is reached. An affinity session seen within ten minutes overrides
  /// backendId. Source affinity applies only to protocol types 7, 12 and 14, and only when no id is
  /// set yet. Because pinned is computed before those overrides, an affinity-chosen backend can
  /// fall back to any backend, while a caller-pinned one cannot.
  /// </summary>
  internal FlowLease? Acquire(IPEndPoint source,Guid backendId=default,string?affinity=null)
  {
    lock(gate)
    {
     if(!configuration.AcceptNewConnections||configuration.ExpiresUtc<=DateTime.UtcNow||active>=configuration.MaxConnections)return null;
    var limit=connectionLimit();if(limit>0&&active>=limit)return null;
    bool socks=configuration.Definition.ProtocolType is 7 or 12 or 14;
    bool pinned=backendId!=Guid.Empty;
    var sourceKey=source.Address.IsIPv4MappedToIPv6?source.Address.MapToIPv4():source.Address;
    if(!string.IsNullOrEmpty(affinity)&&sessions.TryGetValue(affinity,out var stored)&&Environment.TickCount64-stored.Seen<600000)backendId=stored.Backend;
    // Source affinity holds while it has active flows or was seen within FlowIdleTimeoutSeconds;
    // with a 60-second timeout, a host idle for 30 seconds keeps its backend.
    if(socks&&backendId==Guid.Empty&&socksAffinity.TryGetValue(sourceKey,out var cached)&&(cached.Active>0||Environment.TickCount64-cached.Seen<configuration.Definition.FlowIdleTimeoutSeconds*1000L))backendId=cached.BackendId;
    var backend=backendId==Guid.Empty?Pool.TryAcquire():Pool.TryAcquire(backendId);
    if(backend==null&&!pinned)backend=Pool.TryAcquire();
    if(backend==null)return null;
    Affinity? affine=null;
    if(socks)
    {
     if(!socksAffinity.TryGetValue(sourceKey,out affine)||affine.BackendId!=backend.BackendId)
     {
      // Both affinity tables cap new keys at 10,000. A flow that would add one more is refused and
      // its backend lease released.
      if(socksAffinity.Count>=10000&&!socksAffinity.ContainsKey(sourceKey)){backend.Dispose();return null;}
      socksAffinity[sourceKey]=affine=new(backend.BackendId);
     }
     affine.Seen=Environment.TickCount64;
    }
    if(!string.IsNullOrEmpty(affinity))
    {
     if(sessions.Count>=10000&&!sessions.ContainsKey(affinity)){backend.Dispose();return null;}
     sessions[affinity]=(backend.BackendId,Environment.TickCount64);
    }
    // Every successful lease is counted here and uncounted exactly once by FlowLease.Dispose.
    active++;if(affine!=null)affine.Active++;
    return new(this,backend,running.Token,affine);
   }
  }
  internal sealed class Affinity
  {
   internal Guid BackendId;internal long Seen;internal int Active;
   public Affinity(Guid backendId){BackendId=backendId;Seen=Environment.TickCount64;}
  }
  /// <summary>
  /// Dispose is idempotent through the Interlocked flag. It releases the backend lease, then
  /// updates the counters under the owner's gate.
  /// </summary>
  internal sealed class FlowLease(Runtime owner,BackendPool.BackendLease backend,CancellationToken token,Affinity? affinity):IDisposable
  {
   private int disposed;
   internal BackendPool.BackendLease Backend=>backend;
   internal CancellationToken Token=>token;
   public void Dispose()
   {
    if(Interlocked.Exchange(ref disposed,1)!=0)return;
    backend.Dispose();
    lock(owner.gate)
    {
     owner.active--;
     if(affinity!=null)
     {
      affinity.Active--;
      // Refreshing Seen on release starts the idle window from the end of the last flow.
      affinity.Seen=Environment.TickCount64;
     }
    }
   }
  }
  internal async Task<Stream>OpenAsync(BackendPool.BackendLease lease,string kind,IPEndPoint source,CancellationToken ct)
  {
   return await OpenAsync(lease,new PoolStreamRequest(kind,source.Address.ToString(),source.Port),ct).ConfigureAwait(false);
  }
  /// <summary>
  /// Fails with IOException unless the leased generation is still the registered peer and is
  /// current and ready. Adaptive members carry tcp and connect requests through the relay, waking
  /// the peer over a demand channel that must answer true. Other requests get a fresh uniquely
  /// named channel whose first message is the JSON request. A failed header write disposes both
  /// stream and channel.
  /// </summary>
  internal async Task<Stream>OpenAsync(BackendPool.BackendLease lease,PoolStreamRequest request,CancellationToken ct)
  {
   Peer peer;
   lock(gate)if(!peers.TryGetValue(lease.BackendId,out peer!)||peer.Generation!=lease.Generation||!lease.IsCurrentAndReady)throw new IOException("Backend generation is unavailable.");
   using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(10));
   if(peer.Adaptive is {} membership && request.Kind is "tcp" or "connect")return await membership.OpenAsync(request,async token=>{using var wake=await peer.Mux.OfferChannelAsync(AdaptiveTransportClient.DemandChannel,token).ConfigureAwait(false);using var reply=wake.AsStream();if(!await PoolWire.ReadJsonAsync<bool>(reply,token).ConfigureAwait(false))throw new IOException("Data pool wake rejected.");},()=>lease.IsCurrentAndReady&&Configuration.ExpiresUtc>DateTime.UtcNow,deadline.Token).ConfigureAwait(false);
   var channel=await peer.Mux.OfferChannelAsync("flow-"+Guid.NewGuid().ToString("N"),deadline.Token).ConfigureAwait(false);
   var stream=new PoolChannelStream(channel);
   try{await PoolWire.WriteJsonAsync(stream,request,deadline.Token).ConfigureAwait(false);return stream;}
   catch{stream.Dispose();channel.Dispose();throw;}
  }
  /// <summary>
  /// Each packet is charged to the upload gate before any flow work and is dropped silently when
  /// over rate, expired, refused, or the table already holds 10,000 flows. SendAsync runs outside
  /// the lock.
  /// </summary>
  internal async Task DatagramAsync(IPEndPoint source,ReadOnlyMemory<byte>payload,Func<ReadOnlyMemory<byte>,IPEndPoint,CancellationToken,ValueTask>reply,CancellationToken ct,Action<long,long>? traffic,Guid backendId)
  {
   DatagramFlow flow;
   lock(gate)
   {
    if(!configuration.AcceptNewConnections||configuration.ExpiresUtc<=DateTime.UtcNow)return;
    if(!uploadRate.TryConsume(payload.Length,configuration.UploadBytesPerSecond))return;
    if(!flows.TryGetValue(source,out flow!))
    {
     if(flows.Count>=10000)return;   // bounded UDP association table
     var lease=Acquire(source,backendId);
     if(lease==null)return;
     flow=new(this,source,lease,reply,ct,traffic);
     flows[source]=flow;
    }
    // A stopped flow stays in the table, and later packets from that source are dropped by
    // SendAsync until ExpireFlows removes it.
    if(!flow.Stopped)flow.LastSeen=Environment.TickCount64;
    var key=source.Address.IsIPv4MappedToIPv6?source.Address.MapToIPv4():source.Address;
    if(socksAffinity.TryGetValue(key,out var affinity))affinity.Seen=flow.LastSeen;
   }
   await flow.SendAsync(payload).ConfigureAwait(false);
  }
  internal void StopDatagram(IPEndPoint source)
  {
   lock(gate)
    if(flows.Remove(source,out var flow))
     flow.Dispose();
  }
  /// <summary>
  /// ToArray snapshots let entries be removed while iterating. Source affinity goes only when no
  /// flow is active and it is idle past FlowIdleTimeoutSeconds, sessions go after ten minutes, and
  /// datagram flows go after FlowIdleTimeoutSeconds without traffic.
  /// </summary>
  internal void ExpireFlows()
  {
   lock(gate)
   {
    foreach(var entry in socksAffinity.ToArray())if(entry.Value.Active==0&&Environment.TickCount64-entry.Value.Seen>=configuration.Definition.FlowIdleTimeoutSeconds*1000L)socksAffinity.Remove(entry.Key);
    foreach(var entry in sessions.ToArray())if(Environment.TickCount64-entry.Value.Seen>=600000)
     sessions.Remove(entry.Key);
    foreach(var entry in flows.ToArray())if(Environment.TickCount64-entry.Value.LastSeen>=configuration.Definition.FlowIdleTimeoutSeconds*1000L)
    {
     flows.Remove(entry.Key);
     entry.Value.Dispose();
    }
   }
  }
  /// <summary>
  /// Cancelling running ends every lease still using the runtime's token.
  /// </summary>
  public void Dispose()
  {
   lock(gate)
   {
    foreach(var flow in flows.Values)
     flow.Dispose();
    foreach(var peer in peers.Values)_=ClosePeerAsync(peer);
    flows.Clear();
    peers.Clear();
    running.Cancel();running.Dispose();
   }
  }
  /// <summary>
  /// Close failures are ignored because the peer is already being discarded.
  /// </summary>
  static async Task ClosePeerAsync(Peer peer){try{await peer.Mux.DisposeAsync().ConfigureAwait(false);}catch{}}
  /// <summary>
  /// One backend stream per UDP source, with a 32-packet queue drained by a send loop and a receive
  /// loop that writes replies back to the source.
  /// </summary>
  sealed class DatagramFlow:IDisposable
  {
   private readonly Runtime owner;private readonly CancellationTokenSource lifetime;private readonly CancellationToken token;
   private readonly FlowLease lease;private readonly Task<Stream>stream;private readonly Action<long,long>? traffic;
   private int stopped;internal long LastSeen;internal bool Stopped=>Volatile.Read(ref stopped)!=0;
   private readonly Channel<byte[]>queue=Channel.CreateBounded<byte[]>(new BoundedChannelOptions(32){SingleReader=true});
   internal DatagramFlow(Runtime owner,IPEndPoint source,FlowLease lease,Func<ReadOnlyMemory<byte>,IPEndPoint,CancellationToken,ValueTask>reply,CancellationToken ct,Action<long,long>? traffic)
   {
    this.owner=owner;this.lease=lease;this.traffic=traffic;
    lifetime=CancellationTokenSource.CreateLinkedTokenSource(ct,lease.Token);
    // The stream is opened once, and both loops await the same task.
    token=lifetime.Token;stream=owner.OpenAsync(lease.Backend,"udp",source,token);
    _=ReceiveAsync(source,reply);_=SendLoopAsync();
   }
   internal Task SendAsync(ReadOnlyMemory<byte>payload)
   {
    if(Stopped||!lease.Backend.IsCurrentAndReady){Stop();return Task.CompletedTask;}
    // Queued bytes are capped at 16 MiB across all flows of the runtime. With 16 MiB already
    // queued, a 1,000-byte packet pushes the total over the cap, so it is uncounted and dropped.
    if(Interlocked.Add(ref owner.queuedBytes,payload.Length)>16777216){Interlocked.Add(ref owner.queuedBytes,-payload.Length);return Task.CompletedTask;}
    // A full queue drops the packet and returns its bytes to the counter.
    if(!queue.Writer.TryWrite(payload.ToArray()))Interlocked.Add(ref owner.queuedBytes,-payload.Length);
    return Task.CompletedTask;
   }
   async Task SendLoopAsync()
   {
    try
    {
     await foreach(var payload in queue.Reader.ReadAllAsync(token).ConfigureAwait(false))
     {
      // Bytes are uncounted when dequeued, before the write, so a failed write cannot leave them
      // counted.
      Interlocked.Add(ref owner.queuedBytes,-payload.Length);
      if(!lease.Backend.IsCurrentAndReady)break;
      await PoolWire.WritePacketAsync(await stream.ConfigureAwait(false),payload,token).ConfigureAwait(false);
      traffic?.Invoke(payload.Length,0);
     }
    }
    catch{}finally{Stop();while(queue.Reader.TryRead(out var packet))Interlocked.Add(ref owner.queuedBytes,-packet.Length);}
   }
   async Task ReceiveAsync(IPEndPoint source,Func<ReadOnlyMemory<byte>,IPEndPoint,CancellationToken,ValueTask>reply)
   {
    try
    {
     using var input=await stream.ConfigureAwait(false);
     while(!token.IsCancellationRequested)
     {
      // 65507 is the largest UDP payload over IPv4.
      var payload=await PoolWire.ReadPacketAsync(input,65507,token).ConfigureAwait(false);
      if(!lease.Backend.IsCurrentAndReady)break;
      // Replies over the download rate are dropped rather than delayed, and they do not refresh
      // LastSeen.
      if(owner.downloadRate.TryConsume(payload.Length,owner.Configuration.DownloadBytesPerSecond))
      {
       await reply(payload,source,token).ConfigureAwait(false);traffic?.Invoke(0,payload.Length);
       LastSeen=Environment.TickCount64;
      }
     }
    }
    catch{}finally{Stop();}
   }
   /// <summary>
   /// Runs once through the Interlocked flag. Completing the queue ends the send loop, cancelling
   /// ends the receive loop, and disposing the lease frees the connection slot.
   /// </summary>
   private void Stop()
   {
    if(Interlocked.Exchange(ref stopped,1)!=0)return;
    LastSeen=Environment.TickCount64;
    queue.Writer.TryComplete();lifetime.Cancel();lifetime.Dispose();lease.Dispose();
   }
   public void Dispose()
   {
    Stop();
   }
  }
 }
}
