using FileAnalysis;

/// <summary>
/// File entropy under the names the jobs call; it hands on to FileEntropy.
/// </summary>
static partial class EntropyCalculator
{
    public static float CalculateEntropy(string path, int maxBytesToProcess) => FileEntropy.CalculateEntropy(path, maxBytesToProcess);
    public static float Calculate(string path, int maxBytesToProcess) => FileEntropy.CalculateEntropy(path, maxBytesToProcess);
    public static float eQ7tOcj9xV(string path, int maxBytesToProcess) => FileEntropy.CalculateEntropy(path, maxBytesToProcess);
}
