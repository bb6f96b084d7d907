#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

using scg = global::System.Collections.Generic;
namespace Canary.Views.Grpc.Api {

  /// <summary>Holder for reflection information generated from canary_views.proto</summary>
  public static partial class CanaryViewsReflection {

    #region Descriptor
    /// <summary>File descriptor for canary_views.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property is what forces the static constructor to run, and the CLR finishes
      // that constructor before any static member is used. So the value returned is the fully
      // linked descriptor, never a half-built one. If the constructor threw, every later access
      // throws TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned once, by the static constructor; nothing else in this class writes it. Message
    /// classes that reach their descriptor through this class all share this one instance, so
    /// descriptor comparisons by reference hold across them.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs this once per application domain and locks other threads out until it finishes,
    /// so concurrent first reads of Descriptor do not build two descriptors. Dependency descriptors
    /// are read inside it, which first runs their own static constructors. A failure here, such as
    /// bad bytes or a dependency that fails to load, leaves the class permanently unusable for the
    /// life of the process.
    /// </summary>
    static CanaryViewsReflection() {
      // The chunks are joined in the order listed and decoded as a single Base64 string, so they
      // must not be reordered, trimmed or split mid-character. The decoded bytes are a serialized
      // protobuf file descriptor, and FromGeneratedCode parses them below. A change to any chunk
      // that breaks the Base64 format makes FromBase64String throw FormatException. A change that
      // keeps the format but alters the bytes can still fail at parse time, or describe messages
      // that no longer match the classes bound below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChJjYW5hcnlfdmlld3MucHJvdG8SFWNhbmFyeS52aWV3cy5ncnBjLmFwaRob",
            "Z29vZ2xlL3Byb3RvYnVmL2VtcHR5LnByb3RvGh9nb29nbGUvcHJvdG9idWYv",
            "dGltZXN0YW1wLnByb3RvGh5nb29nbGUvcHJvdG9idWYvZHVyYXRpb24ucHJv",
            "dG8aFWFwaV9jYWxsX3N0YXR1cy5wcm90bxoNdmFyaWFudC5wcm90byJoChxH",
            "ZXRXZWJTZXJ2aWNlVmVyc2lvblJlc3BvbnNlEjcKBnN0YXR1cxgBIAEoCzIn",
            "LmNhbmFyeS52aWV3cy5ncnBjLmNvbW1vbi5BcGlDYWxsU3RhdHVzEg8KB3Zl",
            "cnNpb24YAiABKAkiPAocR2V0Q2xpZW50Q29ubmVjdGlvbklkUmVxdWVzdBIL",
            "CgNhcHAYASABKAkSDwoHdXNlcl9pZBgCIAEoCSJlCh1HZXRDbGllbnRDb25u",
            "ZWN0aW9uSWRSZXNwb25zZRI3CgZzdGF0dXMYASABKAsyJy5jYW5hcnkudmll",
            "d3MuZ3JwYy5jb21tb24uQXBpQ2FsbFN0YXR1cxILCgNjY2kYAiABKAUiMQoi",
            "S2VlcGFsaXZlQ2xpZW50Q29ubmVjdGlvbklkUmVxdWVzdBILCgNjY2kYASAB",
            "KAUiXgojS2VlcGFsaXZlQ2xpZW50Q29ubmVjdGlvbklkUmVzcG9uc2USNwoG",
            "c3RhdHVzGAEgASgLMicuY2FuYXJ5LnZpZXdzLmdycGMuY29tbW9uLkFwaUNh",
            "bGxTdGF0dXMiLwogUmVsZWFzZUNsaWVudENvbm5lY3Rpb25JZFJlcXVlc3QS",
            "CwoDY2NpGAEgASgFIlwKIVJlbGVhc2VDbGllbnRDb25uZWN0aW9uSWRSZXNw",
            "b25zZRI3CgZzdGF0dXMYASABKAsyJy5jYW5hcnkudmlld3MuZ3JwYy5jb21t",
            "b24uQXBpQ2FsbFN0YXR1cyI7Cg1Ccm93c2VSZXF1ZXN0EhQKDG5vZGVfaWRf",
            "cGF0aBgBIAEoCRIUCgxmb3JjZV9yZWxvYWQYAiABKAgiegoOQnJvd3NlUmVz",
            "cG9uc2USNwoGc3RhdHVzGAEgASgLMicuY2FuYXJ5LnZpZXdzLmdycGMuY29t",
            "bW9uLkFwaUNhbGxTdGF0dXMSLwoEbm9kZRgCIAEoCzIhLmNhbmFyeS52aWV3",
            "cy5ncnBjLmFwaS5Ccm93c2VOb2RlInAKCkJyb3dzZU5vZGUSFQoNZXJyb3Jf",
            "bWVzc2FnZRgBIAEoCRIWCg5wYXJlbnRfaWRfcGF0aBgCIAEoCRIzCghjaGls",
            "ZHJlbhgDIAMoCzIhLmNhbmFyeS52aWV3cy5ncnBjLmFwaS5Ccm93c2VJbmZv",
            "ImYKCkJyb3dzZUluZm8SDwoHaWRfcGF0aBgBIAEoCRIMCgR0ZXh0GAIgASgJ",
            "EhEKCWljb25fbmFtZRgDIAEoCRIUCgxudW1fY2hpbGRyZW4YBCABKAUSEAoI",
            "bnVtX3RhZ3MYBSABKAUijQEKEUJyb3dzZVRhZ3NSZXF1ZXN0EhYKDm5vZGVf",
            "aWRfYnJvd3NlGAEgASgJEhYKDnNlYXJjaF9jb250ZXh0GAIgASgJEhEKCW1h",
            "eF9jb3VudBgDIAEoBRIZChFpbmNsdWRlX3N1Yl9ub2RlcxgEIAEoCBIaChJp",
            "bmNsdWRlX3Byb3BlcnRpZXMYBSABKAgilQEKEkJyb3dzZVRhZ3NSZXNwb25z",
            "ZRI3CgZzdGF0dXMYASABKAsyJy5jYW5hcnkudmlld3MuZ3JwYy5jb21tb24u",
            "QXBpQ2FsbFN0YXR1cxIRCgl0YWdfbmFtZXMYAiADKAkSGwoTbW9yZV9kYXRh",
            "X2F2YWlsYWJsZRgDIAEoCBIWCg5zZWFyY2hfY29udGV4dBgEIAEoCSJBChFH",
            "ZXRUYWdJbmZvUmVxdWVzdBIMCgR2aWV3GAEgASgJEhEKCXRhZ19uYW1lcxgC",
            "IAMoCRILCgNjY2kYAyABKAUimQEKEkdldFRhZ0luZm9SZXNwb25zZRI3CgZz",
            "dGF0dXMYASABKAsyJy5jYW5hcnkudmlld3MuZ3JwYy5jb21tb24uQXBpQ2Fs",
            "bFN0YXR1cxIXCg9leHRlbmRlZF9zdGF0dXMYAiABKAUSMQoJdGFnX2luZm9z",
            "GAMgAygLMh4uY2FuYXJ5LnZpZXdzLmdycGMuYXBpLlRhZ0luZm8ieAoHVGFn",
            "SW5mbxITCgt0YWdfaXRlbV9pZBgBIAEoCRIRCglpdGVtX3R5cGUYAiABKAUS",
            "DQoFZmxhZ3MYAyABKA0SNgoOdGFnX3Byb3BlcnRpZXMYBCADKAsyHi5jYW5h",
            "cnkudmlld3MuZ3JwYy5hcGkuVGFnUHJvcCJxCgdUYWdQcm9wEhEKCXByb3Bf",
            "bmFtZRgBIAEoCRISCgpwcm9wX2luZGV4GAIgASgFEhgKEHByb3BfZGVzY3Jp",
            "cHRpb24YAyABKAkSEgoKcHJvcF92YWx1ZRgEIAEoCRIRCglkYXRhX3R5cGUY",
            "BSABKAkitAEKEUdldFJhd0RhdGFSZXF1ZXN0EgwKBHZpZXcYASABKAkSNgoI",
            "cmVxdWVzdHMYAiADKAsyJC5jYW5hcnkudmlld3MuZ3JwYy5hcGkuUmF3VGFn",
            "UmVxdWVzdBIZChFtYXhfY291bnRfcGVyX3RhZxgDIAEoBRIVCg1yZXR1cm5f",
            "Ym91bmRzGAQgASgIEhoKEnJldHVybl9hbm5vdGF0aW9ucxgFIAEoCBILCgNj",
            "Y2kYBiABKAUisAEKDVJhd1RhZ1JlcXVlc3QSEAoIdGFnX25hbWUYASABKAkS",
            "LgoKc3RhcnRfdGltZRgCIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3Rh",
            "bXASLAoIZW5kX3RpbWUYAyABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0",
            "YW1wEhMKC2NsaWVudF9kYXRhGAQgASgFEhoKEmNvbnRpbnVhdGlvbl9wb2lu",
            "dBgFIAEoDCK8AQoSR2V0UmF3RGF0YVJlc3BvbnNlEjcKBnN0YXR1cxgBIAEo",
            "CzInLmNhbmFyeS52aWV3cy5ncnBjLmNvbW1vbi5BcGlDYWxsU3RhdHVzEhcK",
            "D2V4dGVuZGVkX3N0YXR1cxgCIAEoBRIfChdzZXJ2ZXJfbGltaXRhdGlvbl9j",
            "b3VudBgDIAEoBRIzCghyYXdfZGF0YRgEIAMoCzIhLmNhbmFyeS52aWV3cy5n",
            "cnBjLmFwaS5SYXdUYWdEYXRhIoUCCgpSYXdUYWdEYXRhEhAKCHRhZ19uYW1l",
            "GAEgASgJEhMKC2NsaWVudF9kYXRhGAIgASgFEhQKDHJlc3VsdF9mbGFncxgD",
            "IAEoBRIVCg1lcnJvcl9tZXNzYWdlGAQgASgJEhIKCmVycm9yX2NvZGUYBSAB",
            "KAUSOwoEdHZxcxgGIAMoCzItLmNhbmFyeS51dGlsaXR5LnByb3RvYnVmX3No",
            "YXJlZF90eXBlcy5HcnBjVHZxEjYKC2Fubm90YXRpb25zGAcgAygLMiEuY2Fu",
            "YXJ5LnZpZXdzLmdycGMuYXBpLkFubm90YXRpb24SGgoSY29udGludWF0aW9u",
            "X3BvaW50GAggASgMIogBCgpBbm5vdGF0aW9uEi0KCXRpbWVzdGFtcBgBIAEo",
            "CzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASEgoKaXNfZGVsZXRlZBgC",
            "IAEoCBI3CgdlbnRyaWVzGAMgAygLMiYuY2FuYXJ5LnZpZXdzLmdycGMuYXBp",
            "LkFubm90YXRpb25FbnRyeSJgCg9Bbm5vdGF0aW9uRW50cnkSLgoKZW50cnlf",
            "dGltZRgBIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASDAoEdXNl",
            "chgCIAEoCRIPCgdtZXNzYWdlGAMgASgJIjsKFlN1YnNjcmlwdGlvbkJyb3dz",
            "ZVBhdGgSEwoLYnJvd3NlX3BhdGgYASABKAkSDAoEZGVlcBgCIAEoCCKJAQoS",
            "VHZxc0FuZEFubm90YXRpb25zEjsKBHR2cXMYAyADKAsyLS5jYW5hcnkudXRp",
            "bGl0eS5wcm90b2J1Zl9zaGFyZWRfdHlwZXMuR3JwY1R2cRI2Cgthbm5vdGF0",
            "aW9ucxgEIAMoCzIhLmNhbmFyeS52aWV3cy5ncnBjLmFwaS5Bbm5vdGF0aW9u",
            "It4CChpTdWJzY3JpYmVUb0xpdmVEYXRhUmVxdWVzdBILCgNjY2kYASABKAUS",
            "QwoMYnJvd3NlX3BhdGhzGAIgAygLMi0uY2FuYXJ5LnZpZXdzLmdycGMuYXBp",
            "LlN1YnNjcmlwdGlvbkJyb3dzZVBhdGgSDAoEdGFncxgDIAMoCRIdChVpc19s",
            "YXN0ZXN0X3ZhbHVlX29ubHkYBCABKAgSKQohaXNfdmlydHVhbF90aW1lX2V4",
            "dGVuc2lvbl9lbmFibGVkGAUgASgIEh4KFmlzX2NvbXByZXNzaW9uX2VuYWJs",
            "ZWQYBiABKAgSHgoWaXNfYW5ub3RhdGlvbnNfZW5hYmxlZBgHIAEoCBIfChdp",
            "c190YWdfYWxpYXNpbmdfZW5hYmxlZBgIIAEoCBI1ChJyZXBvcnRpbmdfaW50",
            "ZXJ2YWwYCSABKAsyGS5nb29nbGUucHJvdG9idWYuRHVyYXRpb24ilQcKG1N1",
            "YnNjcmliZVRvTGl2ZURhdGFSZXNwb25zZRI3CgZzdGF0dXMYASABKAsyJy5j",
            "YW5hcnkudmlld3MuZ3JwYy5jb21tb24uQXBpQ2FsbFN0YXR1cxIXCg9leHRl",
            "bmRlZF9zdGF0dXMYAiABKAUSWwoNYnJvd3NlX2Vycm9ycxgDIAMoCzJELmNh",
            "bmFyeS52aWV3cy5ncnBjLmFwaS5TdWJzY3JpYmVUb0xpdmVEYXRhUmVzcG9u",
            "c2UuQnJvd3NlRXJyb3JzRW50cnkSVQoKdGFnX2Vycm9ycxgEIAMoCzJBLmNh",
            "bmFyeS52aWV3cy5ncnBjLmFwaS5TdWJzY3JpYmVUb0xpdmVEYXRhUmVzcG9u",
            "c2UuVGFnRXJyb3JzRW50cnkSVwoLdGFnX2FsaWFzZXMYBSADKAsyQi5jYW5h",
            "cnkudmlld3MuZ3JwYy5hcGkuU3Vic2NyaWJlVG9MaXZlRGF0YVJlc3BvbnNl",
            "LlRhZ0FsaWFzZXNFbnRyeRJaCg10YWdzX2FuZF9kYXRhGAYgAygLMkMuY2Fu",
            "YXJ5LnZpZXdzLmdycGMuYXBpLlN1YnNjcmliZVRvTGl2ZURhdGFSZXNwb25z",
            "ZS5UYWdzQW5kRGF0YUVudHJ5EmAKEGFsaWFzZXNfYW5kX2RhdGEYByADKAsy",
            "Ri5jYW5hcnkudmlld3MuZ3JwYy5hcGkuU3Vic2NyaWJlVG9MaXZlRGF0YVJl",
            "c3BvbnNlLkFsaWFzZXNBbmREYXRhRW50cnkaMwoRQnJvd3NlRXJyb3JzRW50",
            "cnkSCwoDa2V5GAEgASgJEg0KBXZhbHVlGAIgASgJOgI4ARowCg5UYWdFcnJv",
            "cnNFbnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAk6AjgBGjEKD1Rh",
            "Z0FsaWFzZXNFbnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAU6AjgB",
            "Gl0KEFRhZ3NBbmREYXRhRW50cnkSCwoDa2V5GAEgASgJEjgKBXZhbHVlGAIg",
            "ASgLMikuY2FuYXJ5LnZpZXdzLmdycGMuYXBpLlR2cXNBbmRBbm5vdGF0aW9u",
            "czoCOAEaYAoTQWxpYXNlc0FuZERhdGFFbnRyeRILCgNrZXkYASABKAUSOAoF",
            "dmFsdWUYAiABKAsyKS5jYW5hcnkudmlld3MuZ3JwYy5hcGkuVHZxc0FuZEFu",
            "bm90YXRpb25zOgI4ATLhCAoVQ2FuYXJ5Vmlld3NBcGlTZXJ2aWNlEjYKBFRl",
            "c3QSFi5nb29nbGUucHJvdG9idWYuRW1wdHkaFi5nb29nbGUucHJvdG9idWYu",
            "RW1wdHkSYwoUR2V0V2ViU2VydmljZVZlcnNpb24SFi5nb29nbGUucHJvdG9i",
            "dWYuRW1wdHkaMy5jYW5hcnkudmlld3MuZ3JwYy5hcGkuR2V0V2ViU2Vydmlj",
            "ZVZlcnNpb25SZXNwb25zZRKCAQoVR2V0Q2xpZW50Q29ubmVjdGlvbklkEjMu",
            "Y2FuYXJ5LnZpZXdzLmdycGMuYXBpLkdldENsaWVudENvbm5lY3Rpb25JZFJl",
            "cXVlc3QaNC5jYW5hcnkudmlld3MuZ3JwYy5hcGkuR2V0Q2xpZW50Q29ubmVj",
            "dGlvbklkUmVzcG9uc2USlAEKG0tlZXBhbGl2ZUNsaWVudENvbm5lY3Rpb25J",
            "ZBI5LmNhbmFyeS52aWV3cy5ncnBjLmFwaS5LZWVwYWxpdmVDbGllbnRDb25u",
            "ZWN0aW9uSWRSZXF1ZXN0GjouY2FuYXJ5LnZpZXdzLmdycGMuYXBpLktlZXBh",
            "bGl2ZUNsaWVudENvbm5lY3Rpb25JZFJlc3BvbnNlEo4BChlSZWxlYXNlQ2xp",
            "ZW50Q29ubmVjdGlvbklkEjcuY2FuYXJ5LnZpZXdzLmdycGMuYXBpLlJlbGVh",
            "c2VDbGllbnRDb25uZWN0aW9uSWRSZXF1ZXN0GjguY2FuYXJ5LnZpZXdzLmdy",
            "cGMuYXBpLlJlbGVhc2VDbGllbnRDb25uZWN0aW9uSWRSZXNwb25zZRJVCgZC",
            "cm93c2USJC5jYW5hcnkudmlld3MuZ3JwYy5hcGkuQnJvd3NlUmVxdWVzdBol",
            "LmNhbmFyeS52aWV3cy5ncnBjLmFwaS5Ccm93c2VSZXNwb25zZRJhCgpCcm93",
            "c2VUYWdzEiguY2FuYXJ5LnZpZXdzLmdycGMuYXBpLkJyb3dzZVRhZ3NSZXF1",
            "ZXN0GikuY2FuYXJ5LnZpZXdzLmdycGMuYXBpLkJyb3dzZVRhZ3NSZXNwb25z",
            "ZRJhCgpHZXRUYWdJbmZvEiguY2FuYXJ5LnZpZXdzLmdycGMuYXBpLkdldFRh",
            "Z0luZm9SZXF1ZXN0GikuY2FuYXJ5LnZpZXdzLmdycGMuYXBpLkdldFRhZ0lu",
            "Zm9SZXNwb25zZRJhCgpHZXRSYXdEYXRhEiguY2FuYXJ5LnZpZXdzLmdycGMu",
            "YXBpLkdldFJhd0RhdGFSZXF1ZXN0GikuY2FuYXJ5LnZpZXdzLmdycGMuYXBp",
            "LkdldFJhd0RhdGFSZXNwb25zZRJ+ChNTdWJzY3JpYmVUb0xpdmVEYXRhEjEu",
            "Y2FuYXJ5LnZpZXdzLmdycGMuYXBpLlN1YnNjcmliZVRvTGl2ZURhdGFSZXF1",
            "ZXN0GjIuY2FuYXJ5LnZpZXdzLmdycGMuYXBpLlN1YnNjcmliZVRvTGl2ZURh",
            "dGFSZXNwb25zZTABQhiqAhVDYW5hcnkuVmlld3MuR3JwYy5BcGliBnByb3Rv",
            "Mw=="));
      // FromGeneratedCode parses the bytes and resolves type references against the five
      // dependency descriptors passed in: Empty, Timestamp, Duration, ApiCallStatus and Variant.
      // Those references must be found among them, or the link step throws. In the top-level type
      // info, the first two nulls mean the file declares no enums and no extensions here. The
      // message entries are paired with the descriptor's message types by position, and each
      // property-name array with that message's fields by position. For example,
      // GetRawDataRequest's six names line up with its six fields in declared order, and Cci is
      // the sixth. Reordering either list silently maps fields to the wrong properties or throws.
      // In each message entry, the four trailing nulls mean no oneofs, nested enums, extensions or
      // nested types. SubscribeToLiveDataResponse is the exception: its last argument has five
      // null slots for five nested types that get no CLR class or parser of their own.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.EmptyReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.DurationReflection.Descriptor, global::Canary.Views.Grpc.Common.ApiCallStatusReflection.Descriptor, global::Canary.Utility.ProtobufSharedTypes.VariantReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.GetWebServiceVersionResponse), global::Canary.Views.Grpc.Api.GetWebServiceVersionResponse.Parser, new[]{ "Status", "Version" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.GetClientConnectionIdRequest), global::Canary.Views.Grpc.Api.GetClientConnectionIdRequest.Parser, new[]{ "App", "UserId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.GetClientConnectionIdResponse), global::Canary.Views.Grpc.Api.GetClientConnectionIdResponse.Parser, new[]{ "Status", "Cci" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.KeepaliveClientConnectionIdRequest), global::Canary.Views.Grpc.Api.KeepaliveClientConnectionIdRequest.Parser, new[]{ "Cci" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.KeepaliveClientConnectionIdResponse), global::Canary.Views.Grpc.Api.KeepaliveClientConnectionIdResponse.Parser, new[]{ "Status" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.ReleaseClientConnectionIdRequest), global::Canary.Views.Grpc.Api.ReleaseClientConnectionIdRequest.Parser, new[]{ "Cci" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.ReleaseClientConnectionIdResponse), global::Canary.Views.Grpc.Api.ReleaseClientConnectionIdResponse.Parser, new[]{ "Status" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.BrowseRequest), global::Canary.Views.Grpc.Api.BrowseRequest.Parser, new[]{ "NodeIdPath", "ForceReload" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.BrowseResponse), global::Canary.Views.Grpc.Api.BrowseResponse.Parser, new[]{ "Status", "Node" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.BrowseNode), global::Canary.Views.Grpc.Api.BrowseNode.Parser, new[]{ "ErrorMessage", "ParentIdPath", "Children" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.BrowseInfo), global::Canary.Views.Grpc.Api.BrowseInfo.Parser, new[]{ "IdPath", "Text", "IconName", "NumChildren", "NumTags" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.BrowseTagsRequest), global::Canary.Views.Grpc.Api.BrowseTagsRequest.Parser, new[]{ "NodeIdBrowse", "SearchContext", "MaxCount", "IncludeSubNodes", "IncludeProperties" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.BrowseTagsResponse), global::Canary.Views.Grpc.Api.BrowseTagsResponse.Parser, new[]{ "Status", "TagNames", "MoreDataAvailable", "SearchContext" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.GetTagInfoRequest), global::Canary.Views.Grpc.Api.GetTagInfoRequest.Parser, new[]{ "View", "TagNames", "Cci" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.GetTagInfoResponse), global::Canary.Views.Grpc.Api.GetTagInfoResponse.Parser, new[]{ "Status", "ExtendedStatus", "TagInfos" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.TagInfo), global::Canary.Views.Grpc.Api.TagInfo.Parser, new[]{ "TagItemId", "ItemType", "Flags", "TagProperties" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.TagProp), global::Canary.Views.Grpc.Api.TagProp.Parser, new[]{ "PropName", "PropIndex", "PropDescription", "PropValue", "DataType" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.GetRawDataRequest), global::Canary.Views.Grpc.Api.GetRawDataRequest.Parser, new[]{ "View", "Requests", "MaxCountPerTag", "ReturnBounds", "ReturnAnnotations", "Cci" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.RawTagRequest), global::Canary.Views.Grpc.Api.RawTagRequest.Parser, new[]{ "TagName", "StartTime", "EndTime", "ClientData", "ContinuationPoint" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.GetRawDataResponse), global::Canary.Views.Grpc.Api.GetRawDataResponse.Parser, new[]{ "Status", "ExtendedStatus", "ServerLimitationCount", "RawData" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.RawTagData), global::Canary.Views.Grpc.Api.RawTagData.Parser, new[]{ "TagName", "ClientData", "ResultFlags", "ErrorMessage", "ErrorCode", "Tvqs", "Annotations", "ContinuationPoint" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.Annotation), global::Canary.Views.Grpc.Api.Annotation.Parser, new[]{ "Timestamp", "IsDeleted", "Entries" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.AnnotationEntry), global::Canary.Views.Grpc.Api.AnnotationEntry.Parser, new[]{ "EntryTime", "User", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.SubscriptionBrowsePath), global::Canary.Views.Grpc.Api.SubscriptionBrowsePath.Parser, new[]{ "BrowsePath", "Deep" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.TvqsAndAnnotations), global::Canary.Views.Grpc.Api.TvqsAndAnnotations.Parser, new[]{ "Tvqs", "Annotations" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.SubscribeToLiveDataRequest), global::Canary.Views.Grpc.Api.SubscribeToLiveDataRequest.Parser, new[]{ "Cci", "BrowsePaths", "Tags", "IsLastestValueOnly", "IsVirtualTimeExtensionEnabled", "IsCompressionEnabled", "IsAnnotationsEnabled", "IsTagAliasingEnabled", "ReportingInterval" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Canary.Views.Grpc.Api.SubscribeToLiveDataResponse), global::Canary.Views.Grpc.Api.SubscribeToLiveDataResponse.Parser, new[]{ "Status", "ExtendedStatus", "BrowseErrors", "TagErrors", "TagAliases", "TagsAndData", "AliasesAndData" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, null, null, null, null, })
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
