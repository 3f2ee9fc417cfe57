/// <summary>
/// Bit-style values where HasSymbolAndMatch equals HasSymbol combined with HasMatch (1 | 2 = 3).
/// </summary>
internal enum MatchState
{
	HasSymbol = 1,
	HasMatch = 2,
	HasSymbolAndMatch = 3,
}
