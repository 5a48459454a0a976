/*
 * Extension helpers for the game's UI text, geometry, colors, streams and determinism checks. The
 * money, fame, cost and fuel formatters build on ToXmlMoneyString and ToShortValueString, add
 * inline icon tags and pick a color from the shared WidgetRules.Instance and GameApp.Rules
 * singletons. The GetIntegrityHash overloads break every value down into int-sized AddHash calls:
 * longs become two ints, floats are hashed by their bit pattern, and vectors and shapes are hashed
 * field by field in a fixed order. Other helpers walk the cells around an IntRect, adjust colors
 * in HSV space, and read and write stream headers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Career;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Steamworks;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Graphics;
using Halfling.Timing;
using Color = Halfling.Graphics.Color;

namespace Garvetix
{
	static class Extensions
	{
		/// <summary>
		/// Values of one million or more use the M format text and values from 1,000 up use the K
		/// text, with the unscaled value passed in. Anything smaller, including every negative
		/// value, is printed with group separators, e.g. 999 gives "999".
		/// </summary>
		public static string ToShortValueString(this int money)
		{
			if (money >= 1000000)
				return Strings.FormatText("Misc/ShortCostM", money);
			if (money >= 1000)
				return Strings.FormatText("Misc/ShortCostK", money);
			return money.ToString("n0");
		}

		/// <summary>
		/// Only adds the icon tag and the full grouped number. Callers that want color wrap the
		/// result themselves.
		/// </summary>
		public static string ToXmlMoneyString(this int money)
		{
			return
				"<img name='money' colored='true'/>" +
				money.ToString("n0");
		}

		public static string ToXmlShortMoneyString(this int money)
		{
			return "<img name='money' colored='true'/>" + ToShortValueString(money);
		}

		public static string ToXmlFameString(this int fame)
		{
			return
				"<img name='fame' colored='true'/>" +
				fame.ToString("n0");
		}

		public static string ToXmlFameStringWithColor(this int fame)
		{
			return WidgetRules.Instance.FameTextColor.FormatWithXml(ToXmlFameString(fame));
		}

		public static string ToXmlShortFameString(this int fame)
		{
			return "<img name='fame' colored='true'/>" + ToShortValueString(fame);
		}

		/// <summary>
		/// A negative cost is treated as a refund. It gets the refund color, an explicit plus sign
		/// and the absolute value, so -250 renders as the icon followed by "+250".
		/// </summary>
		public static string ToXmlCostString(this int cost)
		{
			if (cost < 0)
			{
				return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml(
					"<img name='money' colored='true'/>+" + (-cost).ToString("n0"));
			}

			return WidgetRules.Instance.MoneyTextColor.FormatWithXml(ToXmlMoneyString(cost));
		}

		/// <summary>
		/// Throws on a null game, then judges affordability against the local player's spendable
		/// money.
		/// </summary>
		public static string ToXmlCostString(this int cost, GameRoot game)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));

			return ToXmlCostString(cost, game.LocalPlayerSpendableMoney);
		}

		public static string ToXmlCostString(this int cost, int maxCost)
		{
			if (cost < 0)
			{
				return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml(
					"<img name='money' colored='true'/>+" + (-cost).ToString("n0"));
			}

			// The cost == 0 test keeps a free item in the normal color even when maxCost is
			// negative. For example, with maxCost -10 and cost 0 the first branch is taken.
			if (cost == 0 || cost <= maxCost)
				return WidgetRules.Instance.MoneyTextColor.FormatWithXml(ToXmlMoneyString(cost));

			return WidgetRules.Instance.InsufficientMoneyTextColor.FormatWithXml(ToXmlMoneyString(cost));
		}

		public static string ToXmlCostString(this int cost, int minCost, int maxCost)
		{
			if (cost < 0)
			{
				return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml(
					"<img name='money' colored='true'/>+" + (-cost).ToString("n0"));
			}

			// Both bounds are inclusive. With minCost 100 and maxCost 500, a cost of 50 or 600
			// gets the insufficient color.
			if (cost >= minCost && cost <= maxCost)
				return WidgetRules.Instance.MoneyTextColor.FormatWithXml(ToXmlMoneyString(cost));

			return WidgetRules.Instance.InsufficientMoneyTextColor.FormatWithXml(ToXmlMoneyString(cost));
		}

		public static string ToXmlCostString(this int cost, bool canAfford)
		{
			// canAfford is checked before the refund case. When it is true, a negative cost is
			// drawn in the plain money color with its minus sign, not as a refund.
			if (canAfford)
				return WidgetRules.Instance.MoneyTextColor.FormatWithXml(ToXmlMoneyString(cost));

			if (cost < 0)
			{
				return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml(
					"<img name='money' colored='true'/>+" + (-cost).ToString("n0"));
			}

			return WidgetRules.Instance.InsufficientMoneyTextColor.FormatWithXml(ToXmlMoneyString(cost));
		}

		public static string ToXmlShortCostString(this int cost, bool canAfford)
		{
			if (canAfford)
				return WidgetRules.Instance.MoneyTextColor.FormatWithXml(ToXmlShortMoneyString(cost));

			if (cost < 0)
			{
				// The refund branch shortens the absolute value, so -5000 goes through
				// ToShortValueString(5000) and uses the K format.
				return WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml(
					"<img name='money' colored='true'/>+" + ToShortValueString(-cost));
			}

			return WidgetRules.Instance.InsufficientMoneyTextColor.FormatWithXml(ToXmlShortMoneyString(cost));

		}

		public static string ToXmlTierString(this int tier)
		{
			Color color = CareerGameModeManager.GetTierColor(tier);
			// Only the number carries the tier color. The localized format text supplies the
			// surrounding wording.
			return Strings.FormatText("CareerMode/TierFmt", color.FormatWithXml(tier.ToString()));
		}

		public static string ToXmlTierString(this Range<int> tierRange)
		{
			// A range that is not IsRanged falls back to the single-tier form using Min.
			if (tierRange.IsRanged)
			{
				Color minColor = CareerGameModeManager.GetTierColor(tierRange.Min);
				Color maxColor = CareerGameModeManager.GetTierColor(tierRange.Max);
				return Strings.FormatText("CareerMode/TierRangeFmt",
					minColor.FormatWithXml(tierRange.Min.ToString()),
					maxColor.FormatWithXml(tierRange.Max.ToString()));
			}

			return ToXmlTierString(tierRange.Min);
		}

		public static string ToXmlFuelString(this int fuel)
		{
			// The fuel icon comes from the text icon of the FTL fuel resource's rules and is
			// placed before the colored amount.
			var resourceIcon = GameApp.Rules.FtlFuelResource.GetResourceRules().TextIconXml;
			return resourceIcon + WidgetRules.Instance.FuelTextColor.FormatWithXml(fuel.ToString("n0"));
		}

		public static string ToXmlFuelCostString(this int fuel, int maxCost)
		{
			// Affordability is inclusive: fuel 5 with maxCost 5 counts as affordable.
			return ToXmlFuelCostString(fuel, fuel <= maxCost);
		}

        public static string ToXmlFuelCostString(this int fuel, bool canAfford)
        {
            // The affordable case reuses ToXmlFuelString so both paths look identical.
            if (canAfford)
                return ToXmlFuelString(fuel);

			var resourceIcon = GameApp.Rules.FtlFuelResource.GetResourceRules().TextIconXml;
			return resourceIcon + WidgetRules.Instance.InsufficientFuelTextColor.FormatWithXml(fuel.ToString("n0"));
		}

		/// <summary>
		/// Output has the form "available/cost" followed by the icon. Here the icon comes after the
		/// number, unlike ToXmlFuelString.
		/// </summary>
		public static string ToXmlFuelCostAndAvailableString(this int cost, int available)
		{
			var resourceIcon = GameApp.Rules.FtlFuelResource.GetResourceRules().TextIconXml;
			string costString = WidgetRules.Instance.FuelTextColor.FormatWithXml(cost.ToString("n0"));
			if (cost <= available)
			{
				// With cost 3 and available 10, this yields a gray "10/", the fuel-colored "3" and
				// then the icon.
				return $"<gray>{available:n0}/</gray>{costString}{resourceIcon}";
			}
			else
			{
				// When fuel is short, the available amount takes the insufficient color and only
				// the slash stays gray.
				string availableString = WidgetRules.Instance.InsufficientFuelTextColor.FormatWithXml(available.ToString("n0"));
				return availableString + "<gray>/</gray>" + costString + resourceIcon;
			}
		}

		/// <summary>
		/// Raises the HSV value to full while keeping hue, saturation and alpha.
		/// </summary>
		public static Color Brighten(this Color color)
		{
			color.ToHSVA(out float h, out float s, out float v, out float a);

			v = 1f;

			return Color.FromHSVA(h, s, v, a);
		}

		/// <summary>
		/// Uses decimal units (powers of 1000) and picks the largest unit whose rounded value
		/// exceeds 1.
		/// </summary>
		public static string ToFileSize(this long value, int decimalPlaces = 0)
		{
			const double oneGB = 1e+9;
			const double oneMB = 1e+6;
			const double oneKB = 1e+3;

			// The names are offset by one unit: valueGB holds terabytes, valueMB gigabytes,
			// valueKB megabytes and valueB kilobytes, matching the suffix each is printed with.
			double valueGB = Mathx.Round(value / 1000000000000.0, decimalPlaces);
			double valueMB = Mathx.Round(value / oneGB, decimalPlaces);
			double valueKB = Mathx.Round(value / oneMB, decimalPlaces);
			double valueB = Mathx.Round(value / oneKB, decimalPlaces);

			// Each value is rounded before the strict > 1 test, so exactly one unit drops to the
			// next smaller one. For example, 1,000,000 gives valueKB 1, which fails, and the
			// result is "1000KB". Zero and negative inputs reach the byte branch, e.g. -5 gives
			// "-5B".
			string v = valueGB > 1 ? $"{valueGB}TB" :
						valueMB > 1 ? $"{valueMB}GB" :
						valueKB > 1 ? $"{valueKB}MB" :
						valueB > 1 ? $"{valueB}KB" :
						$"{Mathx.Round((double) value, decimalPlaces)}B";
			return v;
		}



		public static string ToFileSize(this ulong value, int decimalPlaces = 0)
		{
			return ToFileSize((long) value, decimalPlaces);
		}

		/// <summary>
		/// int and uint widen to long without loss before delegating.
		/// </summary>
		public static string ToFileSize(this int value, int decimalPlaces = 0)
		{
			return ToFileSize((long) value, decimalPlaces);
		}

		public static string ToFileSize(this uint value, int decimalPlaces = 0)
		{
			return ToFileSize((long) value, decimalPlaces);
		}

		/// <summary>
		/// Lazily yields the cells just outside the rectangle, walking clockwise from the top-left.
		/// The top row runs left to right, the right column top to bottom, the bottom row right to
		/// left and the left column bottom to top. Right and Bottom are exclusive edges, so the
		/// cells at x = Right and y = Bottom lie outside. For Left 0, Top 0, Right 2, Bottom 1 with
		/// only Top set, the cells are (0,-1) then (1,-1). A zero-width rectangle still yields any
		/// requested corners.
		/// </summary>
		public static IEnumerable<IntVector2> GetAdjacentCells(
			this IntRect rect,
			AdjacencyFlags adjacency = AdjacencyFlags.Sides)
		{
			if ((adjacency & AdjacencyFlags.TopLeft) != 0)
				yield return new IntVector2(rect.Left - 1, rect.Top - 1);
			if ((adjacency & AdjacencyFlags.Top) != 0)
				for (int x = rect.Left; x < rect.Right; x++)
					yield return new IntVector2(x, rect.Top - 1);
			if ((adjacency & AdjacencyFlags.TopRight) != 0)
				yield return new IntVector2(rect.Right, rect.Top - 1);
			if ((adjacency & AdjacencyFlags.Right) != 0)
				for (int y = rect.Top; y < rect.Bottom; y++)
					yield return new IntVector2(rect.Right, y);
			if ((adjacency & AdjacencyFlags.BottomRight) != 0)
				yield return new IntVector2(rect.Right, rect.Bottom);
			if ((adjacency & AdjacencyFlags.Bottom) != 0)
				for (int x = rect.Right - 1; x >= rect.Left; x--)
					yield return new IntVector2(x, rect.Bottom);
			if ((adjacency & AdjacencyFlags.BottomLeft) != 0)
				yield return new IntVector2(rect.Left - 1, rect.Bottom);
			if ((adjacency & AdjacencyFlags.Left) != 0)
				for (int y = rect.Bottom - 1; y >= rect.Top; y--)
					yield return new IntVector2(rect.Left - 1, y);
		}
		/// <summary>
		/// Same cells in the same order as GetAdjacentCells, each tagged with the single flag that
		/// produced it so callers know which side it touches.
		/// </summary>
		public static IEnumerable<(IntVector2 Pos, AdjacencyFlags Direction)> GetAdjacentCellsWithAdjacency(
			this IntRect rect,
			AdjacencyFlags adjacency = AdjacencyFlags.Sides)
		{
			if ((adjacency & AdjacencyFlags.TopLeft) != 0)
				yield return (new IntVector2(rect.Left - 1, rect.Top - 1), AdjacencyFlags.TopLeft);
			if ((adjacency & AdjacencyFlags.Top) != 0)
				for (int x = rect.Left; x < rect.Right; x++)
					yield return (new IntVector2(x, rect.Top - 1), AdjacencyFlags.Top);
			if ((adjacency & AdjacencyFlags.TopRight) != 0)
				yield return (new IntVector2(rect.Right, rect.Top - 1), AdjacencyFlags.TopRight);
			if ((adjacency & AdjacencyFlags.Right) != 0)
				for (int y = rect.Top; y < rect.Bottom; y++)
					yield return (new IntVector2(rect.Right, y), AdjacencyFlags.Right);
			if ((adjacency & AdjacencyFlags.BottomRight) != 0)
				yield return (new IntVector2(rect.Right, rect.Bottom), AdjacencyFlags.BottomRight);
			if ((adjacency & AdjacencyFlags.Bottom) != 0)
				for (int x = rect.Right - 1; x >= rect.Left; x--)
					yield return (new IntVector2(x, rect.Bottom), AdjacencyFlags.Bottom);
			if ((adjacency & AdjacencyFlags.BottomLeft) != 0)
				yield return (new IntVector2(rect.Left - 1, rect.Bottom), AdjacencyFlags.BottomLeft);
			if ((adjacency & AdjacencyFlags.Left) != 0)
				for (int y = rect.Bottom - 1; y >= rect.Top; y--)
					yield return (new IntVector2(rect.Left - 1, y), AdjacencyFlags.Left);
		}

		/// <summary>
		/// Hue is left untouched. Only saturation, value and alpha are clamped to their ranges.
		/// </summary>
		public static Color Clamp(this Color color,
			Range<float> saturationRange, Range<float> valueRange, Range<float> alphaRange)
		{
			color.ToHSVA(out float h, out float s, out float v, out float a);

			s = saturationRange.Clamp(s);
			v = valueRange.Clamp(v);
			a = alphaRange.Clamp(a);

			return Color.FromHSVA(h, s, v, a);
		}

		/// <summary>
		/// Writes each char as one byte, keeping only its low 8 bits. CheckHeader reads the header
		/// back.
		/// </summary>
		public static void WriteHeader(this Stream stream, params char[] characters)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			if (characters == null)
				throw new ArgumentNullException(nameof(characters));

			for (int i = 0; i < characters.Length; i++)
				stream.WriteByte((byte) characters[i]);
		}

		/// <summary>
		/// The stream must support getting and setting Position. On success it is left just past
		/// the header.
		/// </summary>
		public static bool CheckHeader(this Stream stream, params char[] characters)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			if (characters == null)
				throw new ArgumentNullException(nameof(characters));

			long pos = stream.Position;

			for (int i = 0; i < characters.Length; i++)
			{
				// At end of stream ReadByte returns -1, which never equals a char, so a truncated
				// header reads as a mismatch.
				int b = stream.ReadByte();
				if (b != characters[i])
				{
					// A mismatch rewinds to the start position so the caller can test another
					// header on the same data.
					stream.Position = pos;
					return false;
				}
			}

			return true;
		}

		public static MemoryStream DecompressGzip(this Stream stream)
		{
			var result = new MemoryStream();
			// leaveOpen is true, so the source stream stays open and remains the caller's to
			// dispose.
			using (var gzip = new GZipStream(stream, CompressionMode.Decompress, true))
				gzip.CopyTo(result);
			// The result is rewound so callers read the decompressed data from the start. The
			// caller owns the returned MemoryStream.
			result.Position = 0;
			return result;
		}

		public static ShaderConstantCollection GetShaderConstants(this GuiSprite gs)
		{
			// Creates the collection on first use and stores it back, so later calls return the
			// same instance.
			return gs.ShaderConstants ??= new ShaderConstantCollection();
		}

		public static TValue GetCount<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
			where TValue : struct
		{
			if (dict == null)
				throw new ArgumentNullException(nameof(dict));

			// A missing key leaves value at default(TValue), e.g. 0 for int, so absent entries
			// count as zero.
			dict.TryGetValue(key, out var value);
			return value;
		}

		public static void GetIntegrityHash(this byte num, IntegrityHash iHash) => iHash.AddHash(num);
		public static void GetIntegrityHash(this sbyte num, IntegrityHash iHash) => iHash.AddHash(num);
		public static void GetIntegrityHash(this short num, IntegrityHash iHash) => iHash.AddHash(num);
		public static void GetIntegrityHash(this ushort num, IntegrityHash iHash) => iHash.AddHash(num);
		public static void GetIntegrityHash(this int num, IntegrityHash iHash) => iHash.AddHash(num);

		public static void GetIntegrityHash(this uint num, IntegrityHash iHash)
		{
			iHash.AddHash((int) num);
		}

		/// <summary>
		/// Adds the low 32 bits first, then the high 32 bits, and that order is part of the hash.
		/// For 0x1_00000002, 2 is added and then 1.
		/// </summary>
		public static void GetIntegrityHash(this long num, IntegrityHash iHash)
		{
			unchecked
			{
				iHash.AddHash((int) num);
				iHash.AddHash((int) (num >> 32));
			}
		}

		/// <summary>
		/// Reinterprets the ulong as a long with the same bits, giving the same two AddHash calls.
		/// </summary>
		public static void GetIntegrityHash(this ulong num, IntegrityHash iHash) => GetIntegrityHash((long) num, iHash);

		public static unsafe void GetIntegrityHash(this float num, IntegrityHash iHash)
		{
			// float.Equals(0f) is also true for -0f, so both zeros hash alike although their bit
			// patterns differ. Every other value, NaN included, is hashed by its raw IEEE bits.
			if (num.Equals(0f))
			{
				iHash.AddHash(0);
				return;
			}

			unchecked { iHash.AddHash((int)*(int*)&num); }
		}

		public static unsafe void GetIntegrityHash(this double num, IntegrityHash iHash)
		{
			if (num.Equals(0d))
			{
				// Adds two zeros to match the two calls the long path makes, so the number of
				// AddHash calls does not depend on the value.
				iHash.AddHash(0);
				iHash.AddHash(0);
				return;
			}

			unchecked { GetIntegrityHash((long)*(long*)&num, iHash); }
		}

		public static void GetIntegrityHash(this bool b, IntegrityHash iHash)
		{
			if (b)
				iHash.AddHash(1);
			else
				iHash.AddHash(0);
		}

		/// <summary>
		/// Angle and Direction hash through their float conversion and Time through double, so they
		/// follow the float and double rules above.
		/// </summary>
		public static void GetIntegrityHash(this Angle angle, IntegrityHash iHash) => GetIntegrityHash((float) angle, iHash);

		public static void GetIntegrityHash(this Direction dir, IntegrityHash iHash) => GetIntegrityHash((float) dir, iHash);

		public static void GetIntegrityHash(this Time time, IntegrityHash iHash) => GetIntegrityHash((double) time, iHash);

		/// <summary>
		/// Components are hashed in X, Y, Z, W order. Swapping components changes the hash.
		/// </summary>
		public static void GetIntegrityHash(this Vector2 v, IntegrityHash iHash)
		{
			GetIntegrityHash(v.X, iHash);
			GetIntegrityHash(v.Y, iHash);
		}

		public static void GetIntegrityHash(this Vector3 v, IntegrityHash iHash)
		{
			GetIntegrityHash(v.X, iHash);
			GetIntegrityHash(v.Y, iHash);
			GetIntegrityHash(v.Z, iHash);
		}

		public static void GetIntegrityHash(this Vector4 v, IntegrityHash iHash)
		{
			GetIntegrityHash(v.X, iHash);
			GetIntegrityHash(v.Y, iHash);
			GetIntegrityHash(v.Z, iHash);
			GetIntegrityHash(v.W, iHash);
		}

		public static void GetIntegrityHash(this IntVector2 v, IntegrityHash iHash)
		{
			GetIntegrityHash(v.X, iHash);
			GetIntegrityHash(v.Y, iHash);
		}

		public static void GetIntegrityHash(this IntVector3 v, IntegrityHash iHash)
		{
			GetIntegrityHash(v.X, iHash);
			GetIntegrityHash(v.Y, iHash);
			GetIntegrityHash(v.Z, iHash);
		}

		public static void GetIntegrityHash(this IntVector4 v, IntegrityHash iHash)
		{
			GetIntegrityHash(v.X, iHash);
			GetIntegrityHash(v.Y, iHash);
			GetIntegrityHash(v.Z, iHash);
			GetIntegrityHash(v.W, iHash);
		}

		public static void GetIntegrityHash(this Circle c, IntegrityHash iHash)
		{
			GetIntegrityHash(c.Center, iHash);
			GetIntegrityHash(c.Radius, iHash);
		}

		public static void GetIntegrityHash(this Arc a, IntegrityHash iHash)
		{
			GetIntegrityHash(a.NearEdge, iHash);
			GetIntegrityHash(a.Width, iHash);
		}

		public static void GetIntegrityHash(this Sector s, IntegrityHash iHash)
		{
			// Sector nests the Circle hash (center, then radius) before the Arc hash (near edge,
			// then width).
			GetIntegrityHash(s.Circle, iHash);
			GetIntegrityHash(s.Arc, iHash);
		}

		public static void GetIntegrityHash(this Halfling.Random.FastRand rand, IntegrityHash iHash)
		{
			// Hashes the generator's two internal state words, not any values it produces.
			rand.GetState(out ulong x, out ulong y);
			GetIntegrityHash(x, iHash);
			GetIntegrityHash(y, iHash);
		}

		public static unsafe void GetIntegrityHash<T>(this T enumValue, IntegrityHash iHash)
			where T : unmanaged, Enum
		{
			// Dispatches on the byte size of the enum, not its underlying type. A 1-byte enum goes
			// through the byte overload even if it is sbyte-based, and a 2-byte enum through short
			// even if ushort-based. Any other size throws.
			var size = sizeof(T);
			switch (size)
			{
				case 1: GetIntegrityHash(*(byte*)&enumValue, iHash); return;
				case 2: GetIntegrityHash(*(short*)&enumValue, iHash); return;
				case 4: GetIntegrityHash(*(int*)&enumValue, iHash); return;
				case 8: GetIntegrityHash(*(long*)&enumValue, iHash); return;
				default: throw new ArgumentException(
					$"Cannot get integrity hash of enum with underlying type {typeof(T).GetEnumUnderlyingType()}.",
					nameof(enumValue));
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static ResourceRules GetResourceRules(this ID<ResourceRules> resourceType)
		{
			return GameApp.Rules.GetResourceRules(resourceType);
		}

		/// <summary>
		/// For IP endpoints the key is the address without the port, so connections from one
		/// address share a key. For Steam endpoints it is the 64-bit SteamID in decimal. Any other
		/// endpoint type throws ArgumentException.
		/// </summary>
		public static string GetUniquePlayerKey(this System.Net.EndPoint endPoint)
		{
			if (endPoint == null)
				throw new ArgumentNullException(nameof(endPoint));

			if (endPoint is System.Net.IPEndPoint ipe)
				return ipe.Address.ToString();
			if (endPoint is SteamEndPoint se)
			{
				var steamID = se.SteamID;
				return steamID.GetSteamID().m_SteamID.ToString();
			}

			throw new ArgumentException(nameof(endPoint));
		}

		/// <summary>
		/// Maps the eight flight directions one to one. Any other value throws.
		/// </summary>
		public static Direction ToDirection(this ShipFlightDirection flightDirection)
		{
			return flightDirection switch
			{
				ShipFlightDirection.UpLeft => Direction.UpLeft,
				ShipFlightDirection.Up => Direction.Up,
				ShipFlightDirection.UpRight => Direction.UpRight,
				ShipFlightDirection.Right => Direction.Right,
				ShipFlightDirection.DownRight => Direction.DownRight,
				ShipFlightDirection.Down => Direction.Down,
				ShipFlightDirection.DownLeft => Direction.DownLeft,
				ShipFlightDirection.Left => Direction.Left,
				_ => throw new ArgumentOutOfRangeException(),
			};
		}

		/// <summary>
		/// Swaps Horizontal and Vertical. Any other value throws.
		/// </summary>
		public static DoorOrientation Opposite(this DoorOrientation orientation)
		{
			return orientation switch
			{
				DoorOrientation.Horizontal => DoorOrientation.Vertical,
				DoorOrientation.Vertical => DoorOrientation.Horizontal,
				_ => throw new ArgumentOutOfRangeException(nameof(orientation), orientation, null),
			};
		}
	}
}
