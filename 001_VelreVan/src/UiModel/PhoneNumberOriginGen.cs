namespace VelreVan.UiModel;


/// <summary>
/// <para>
/// Immutable descriptor of one country's numbering plan,
/// from which the incoming-call origin caption gets
/// its country label + mobile/landline classification.
/// Carries the country ISO code in <see cref="Country"/>,
/// its calling code in <see cref="Cc"/>, and the national
/// prefixes that identify a mobile, a landline or any
/// other kind of number.
/// </para>
/// </summary>
public sealed record PhoneNumberKinds (
		string Country,
		string Cc,
		IReadOnlyList<string> Mobile,
		IReadOnlyList<string> Landline,
		IReadOnlyList<string> Other );


/// <summary>
/// <para>
/// Compile-time registry of the numbering-plan
/// prefixes, used to deduce an incoming call's origin from
/// its caller number.
/// </para>
/// </summary>
public static class PhoneNumberOriginGen
{
	/// <summary>
	/// E.164 regex a caller number is matched against.
	/// </summary>
	public const string E164Re = @"^\+[1-9][0-9]{7,14}$";


	/// <summary>
	/// Cosmetic characters stripped from a raw
	/// caller-number string before E.164 matching.
	/// </summary>
	public const string Strip = " -()";


	/// <summary>
	/// Separator printed between the country label and
	/// the rendered number for incoming-call origin.
	/// </summary>
	public const string Sep = " · ";


	/// <summary>
	/// Numbering-plan prefix list as <c>prefix:ISO</c> pairs
	/// separated by <c>|</c>, longest prefixes first.
	/// </summary>
	public const string Zones =
			"26270935:YT|26270936:YT|26270937:YT|2125288:EH|2125289:EH|"
			+"2622689:YT|3906698:VA|4474576:IM|4477003:JE|4477007:JE|"
			+"4477008:JE|4479111:GG|4479117:GG|6189162:CC|6189164:CX|"
			+"262269:YT|262639:YT|441481:GG|441534:JE|441624:IM|"
			+"447509:JE|447524:IM|447624:IM|447781:GG|447797:JE|"
			+"447829:JE|447839:GG|447924:IM|447937:JE|35818:AX|"
			+"1204:CA|1226:CA|1236:CA|1242:BS|1246:BB|1249:CA|"
			+"1250:CA|1257:CA|1263:CA|1264:AI|1268:AG|1284:VG|"
			+"1289:CA|1306:CA|1340:VI|1343:CA|1345:KY|1354:CA|"
			+"1365:CA|1367:CA|1368:CA|1382:CA|1403:CA|1416:CA|"
			+"1418:CA|1428:CA|1431:CA|1437:CA|1438:CA|1441:BM|"
			+"1450:CA|1460:CA|1468:CA|1473:GD|1474:CA|1506:CA|"
			+"1514:CA|1519:CA|1548:CA|1579:CA|1581:CA|1584:CA|"
			+"1587:CA|1600:CA|1604:CA|1613:CA|1622:CA|1639:CA|"
			+"1647:CA|1649:TC|1658:JM|1664:MS|1670:MP|1671:GU|"
			+"1672:CA|1683:CA|1684:AS|1705:CA|1709:CA|1721:SX|"
			+"1742:CA|1753:CA|1758:LC|1767:DM|1778:CA|1780:CA|"
			+"1782:CA|1784:VC|1787:PR|1807:CA|1809:DO|1819:CA|"
			+"1825:CA|1829:DO|1849:DO|1867:CA|1868:TT|1869:KN|"
			+"1873:CA|1876:JM|1879:CA|1902:CA|1905:CA|1939:PR|"
			+"1942:CA|4779:SJ|5993:BQ|5994:BQ|5997:BQ|211:SS|"
			+"212:MA|213:DZ|216:TN|218:LY|220:GM|221:SN|222:MR|"
			+"223:ML|224:GN|225:CI|226:BF|227:NE|228:TG|229:BJ|"
			+"230:MU|231:LR|232:SL|233:GH|234:NG|235:TD|236:CF|"
			+"237:CM|238:CV|239:ST|240:GQ|241:GA|242:CG|243:CD|"
			+"244:AO|245:GW|246:IO|248:SC|249:SD|250:RW|251:ET|"
			+"252:SO|253:DJ|254:KE|255:TZ|256:UG|257:BI|258:MZ|"
			+"260:ZM|261:MG|262:RE|263:ZW|264:NA|265:MW|266:LS|"
			+"267:BW|268:SZ|269:KM|290:SH|291:ER|297:AW|298:FO|"
			+"299:GL|350:GI|351:PT|352:LU|353:IE|354:IS|355:AL|"
			+"356:MT|357:CY|358:FI|359:BG|370:LT|371:LV|372:EE|"
			+"373:MD|374:AM|375:BY|376:AD|377:MC|378:SM|380:UA|"
			+"381:RS|382:ME|383:XK|385:HR|386:SI|387:BA|389:MK|"
			+"420:CZ|421:SK|423:LI|500:FK|501:BZ|502:GT|503:SV|"
			+"504:HN|505:NI|506:CR|507:PA|508:PM|509:HT|590:GP|"
			+"591:BO|592:GY|593:EC|594:GF|595:PY|596:MQ|597:SR|"
			+"598:UY|599:CW|670:TL|672:NF|673:BN|674:NR|675:PG|"
			+"676:TO|677:SB|678:VU|679:FJ|680:PW|681:WF|682:CK|"
			+"683:NU|685:WS|686:KI|687:NC|688:TV|689:PF|690:TK|"
			+"691:FM|692:MH|850:KP|852:HK|853:MO|855:KH|856:LA|"
			+"880:BD|886:TW|960:MV|961:LB|962:JO|963:SY|964:IQ|"
			+"965:KW|966:SA|967:YE|968:OM|970:PS|971:AE|972:IL|"
			+"973:BH|974:QA|975:BT|976:MN|977:NP|992:TJ|993:TM|"
			+"994:AZ|995:GE|996:KG|998:UZ|20:EG|27:ZA|30:GR|"
			+"31:NL|32:BE|33:FR|34:ES|36:HU|39:IT|40:RO|41:CH|"
			+"43:AT|44:GB|45:DK|46:SE|47:NO|48:PL|49:DE|51:PE|"
			+"52:MX|53:CU|54:AR|55:BR|56:CL|57:CO|58:VE|60:MY|"
			+"61:AU|62:ID|63:PH|64:NZ|65:SG|66:TH|76:KZ|77:KZ|"
			+"81:JP|82:KR|84:VN|86:CN|90:TR|91:IN|92:PK|93:AF|"
			+"94:LK|95:MM|98:IR|1:US|7:RU";


	/// <summary>
	/// Ordered list of <see cref="PhoneNumberKinds"/>
	/// records, one per country with a known split
	/// into mobile, landline and other prefixes.
	/// </summary>
	public static readonly IReadOnlyList<PhoneNumberKinds> Kinds =
			[
				new ( "RU", "7",
						[ "9" ],
						[ "3", "4", "8" ],
						[ "800" ] ),
				new ( "KZ", "7",
						[ "700","701","702","703","704",
								"705","706","707","708","747",
								"750","751","760","761","762",
								"763","764","771","775","776",
								"777","778" ],
						[ "710","711","712","713","714","715",
								"716","717","718","721","722",
								"723","724","725","726","727",
								"728","729" ],
						Array.Empty<string> () ),
				new ( "BY", "375",
						[ "25","29","33","44" ],
						[ "17","152","162","212","222","232" ],
						[ "740" ] ),
				new ( "UZ", "998",
						[ "33","90","91","93","94","95","97",
								"98","99" ],
						[ "61","65","66","71","78" ],
						[ "55" ] ),
				new ( "KG", "996",
						[ "22","50","55","60","70","75","77",
								"88","99" ],
						[ "3" ],
						Array.Empty<string> () ),
				new ( "AM", "374",
						[ "33","41","43","44","55","77","88",
								"91","93","94","95","96","97","98",
								"99" ],
						[ "10","11","12","15" ],
						[ "60" ] ),
				new ( "AZ", "994",
						[ "10","50","51","55","60","70","77","99" ],
						[ "12","18","2","365" ],
						[ "46","88" ] ),
				new ( "GE", "995",
						[ "5" ],
						[ "32","341","422","431" ],
						[ "706","707","800" ] ),
				new ( "TR", "90",
						[ "5" ],
						[ "2","3","4" ],
						[ "444","800","850" ] ),
				new ( "AL", "355",
						[ "67","68","69" ],
						[ "22","33","4","52","54","82" ],
						[ "800","900" ] ),
				new ( "UA", "380",
						[ "50","63","66","67","68","73","91","92",
								"93","94","95","96","97","98","99" ],
						[ "32","44","48","57" ],
						[ "800","808","86","89","900" ] ),
				new ( "DE", "49",
						[ "15","16","17" ],
						Array.Empty<string> (),
						[ "180","700","800","900" ] ),
				new ( "GB", "44",
						[ "7" ],
						[ "1","2" ],
						[ "3","56","80","84","87","9" ] ),
			];


	/// <summary>
	/// Origin kind -> localisation key of the
	/// incoming-call origin caption.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> KindKeys =
			new Dictionary<string, string> ( StringComparer.Ordinal ) {
				[ "mobile" ]    = "IncOriginMobile",
				[ "landline" ]  = "IncOriginLandline",
			};


	/// <summary>
	/// Origin kind -> localisation key of the
	/// "home" variant of the incoming-call origin caption.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> HomeKeys =
			new Dictionary<string, string> ( StringComparer.Ordinal ) {
				[ "mobile" ]    = "IncOriginMobileHome",
				[ "landline" ]  = "IncOriginLandlineHome",
			};
}
