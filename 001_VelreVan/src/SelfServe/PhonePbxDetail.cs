using System.Text.RegularExpressions;
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.SelfServe;

/// <summary>The PBX self-serve view the server grants one account
/// (/ws/context → pbx): the bounded identifiers /ws/pbx/voicemail-config
/// is addressed by. orderId/orderState is the existing contract shape;
/// vmState is the voicemail marker carried through the same guard.</summary>
public sealed record PhonePbxDetail(string OrderId, string OrderState, string VmState);

