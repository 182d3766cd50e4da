/*
 * Builds a default SimulatorConfig and checks that the contracted and additional numbers on both
 * sides are each 2 to 15 ASCII digits and unique across both sides.
 */
namespace HikariDenwaSimulator;

public static class N1SimulatorProfile
{
    public static SimulatorConfig Create()
    {
        return new SimulatorConfig();
    }

    public static void ValidateNumbers(SimulatorConfig config)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        // The shared set carries the device-side numbers into the simulator-side check, so a
        // duplicate across sides is caught too. The position in the message counts the main number
        // as 1.
        static void Validate(string main, string[] additional, string label, HashSet<string> used)
        {
            if (additional is null) throw new ArgumentException($"{label}の追加番号の形式を確認してください。");
            var values = new[] { main }.Concat(additional).ToArray();
            for (var i = 0; i < values.Length; i++)
            {
                if (!IsDigits(values[i])) throw new ArgumentException($"{label}の{i + 1}番目の電話番号を、半角数字2～15桁で入力してください。");
                if (!used.Add(values[i])) throw new ArgumentException("電話番号が重複しています。実機側とシミュレーター側を含め、それぞれ異なる番号を入力してください。");
            }
        }
        Validate(config.DhcpContractedNumber, config.DhcpAdditionalNumbers, "実機側", used);
        Validate(config.SimulatorContractedNumber, config.SimulatorAdditionalNumbers, "シミュレーター側", used);
    }

    /// <summary>
    /// Null fails, because a null length does not match the pattern. Only '0' to '9' count, not
    /// other Unicode digits.
    /// </summary>
    internal static bool IsDigits(string? value) => value?.Length is >= 2 and <= 15 && value.All(c => c is >= '0' and <= '9');
}
