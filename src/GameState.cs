namespace Isohelz3Data
{
    /// <summary>
    /// Owner of a cell, a tile or the game; Drawn is White | Black, which the % 3 of
    /// UnmakeMove maps onto tileArray row 0.
    /// </summary>
    [System.Flags]
    public enum GameState
    {
        None = 0,
        White = 1,
        Black = 2,
        Drawn = 3
    }
}
