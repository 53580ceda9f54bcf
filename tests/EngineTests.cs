/*
 * Tests the Isohelz3 engine from outside: it builds positions in the engine's notation, searches
 * them with two threads, and checks the returned evaluation, the callback reports, the debug
 * report, and the sign and symmetry of Evaluate. The notation gives 81 digits row by row over the
 * 9-by-9 grid, then the side to move and the current tile. In the notation, '1' is White, '2' is
 * Black and 9 is a free move.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Isohelz3Data;
using Xunit;

public class EngineTests
{
    //beyond any value that Evaluate gives
    private const int WinBound = 100000000;

    //White (or Black) has won tiles 0 and 1 and holds cells 0 and 1 of tile 2, the tile to play in
    private static readonly int[] winInOne = { 0, 0, 0, 1, 0, 2, 1, 0, 1, 1, 1, 2, 2, 0, 2, 1 };

    //the notation of the given cells (tile, cell pairs) held by one colour
    private static string Notation(int[] cells, char colour, char side, int currentTile)
    {
        // Every cell starts as '0', empty.
        char[] digits = new string('0', 81).ToCharArray();
        // The row is tile / 3 * 3 + cell / 3 and the column is tile % 3 * 3 + cell % 3; tile 2
        // cell 1 gives 0 * 9 + 6 + 1 = 7, and tile 4 cell 4 gives 4 * 9 + 4 = 40.
        for (int i = 0; i < cells.Length; i += 2)
            digits[(cells[i] / 3 * 3 + cells[i + 1] / 3) * 9 + cells[i] % 3 * 3 + cells[i + 1] % 3] = colour;
        return new string(digits) + " " + side + " " + currentTile;
    }

    [Theory]
    [InlineData('1', 'w', 1)]
    [InlineData('2', 'b', -1)]
    public void SearchFindsTheWinningMoveAndReportsInOrder(char colour, char side, int sign)
    {
        // The argument is the thread count, as Program passes it.
        Isohelz3 engine = new Isohelz3(2);
        List<string> reports = new List<string>();
        engine.onEvaluationChanged = evaluation => reports.Add("evaluation " + evaluation);
        engine.onBestMoveChanged = move => reports.Add("move " + move.tile + " " + move.cell);
        engine.onEngineLinesChanged = line => reports.Add("line " + line);
        engine.onFinishedSearch = () => reports.Add("finished");

        // Cell 2 of tile 2 completes that tile's top row, and with won tiles 0 and 1 the board's
        // top row as well.
        engine.ReceiveBoard(Notation(winInOne, colour, side, 2));
        int evaluation = engine.TimedSearch(3);

        // The evaluation is from White's side, so Black's win lies below -WinBound; the sign folds
        // both cases into one check.
        Assert.True(evaluation * sign > WinBound);
        // Each callback fires once, in this order; the line holds only the winning move because
        // the game ends there.
        Assert.Equal(new[] { "evaluation " + evaluation, "move 2 2", "line 2 2", "finished" }, reports);
        Assert.True(engine.maxPly >= 1);
    }

    [Fact]
    public void DecidedGameReportsTheInvalidMoveAfterAnEarlierSearch()
    {
        Isohelz3 engine = new Isohelz3(2);
        Engine.Move best = new Engine.Move();
        engine.onBestMoveChanged = move => best = move;

        engine.ReceiveBoard(Notation(winInOne, '1', 'w', 2));
        engine.TimedSearch(2);
        Assert.Equal(2, best.tile);

        int[] wonRow = { 0, 0, 0, 1, 0, 2, 1, 0, 1, 1, 1, 2, 2, 0, 2, 1, 2, 2 };
        // White has already completed the top row of tiles, so the game is decided with Black to
        // move.
        engine.ReceiveBoard(Notation(wonRow, '1', 'b', 9));
        Assert.True(engine.TimedSearch(2) > WinBound);
        // The invalid move is expected here, not the 2 2 left by the earlier search.
        Assert.Equal(15, best.tile);
        Assert.Equal(15, best.cell);

        //tiles 0 to 2 drawn leave the game open
        engine.ReceiveBoard("121121121122122122211211211" + new string('0', 54) + " w 9");
        engine.TimedSearch(2);
        // A free move skips decided tiles, so the move must fall in tiles 3 to 8.
        Assert.InRange(best.tile, 3, 8);
    }

    [Fact]
    public void DebugReportCountsTheSearchOnlyWithDebugLog()
    {
        Isohelz3 engine = new Isohelz3(2) { debugLog = true };
        engine.ReceiveBoard(Notation(winInOne, '1', 'w', 2));
        engine.TimedSearch(2);

        string report = engine.PrintDebugInformation();
        Assert.StartsWith("Best Move: 2 2\n", report);
        Assert.True(int.Parse(Regex.Match(report, @"Nodes: (\d+)").Groups[1].Value) > 0);
        Assert.True(int.Parse(Regex.Match(report, @"Q Nodes: (\d+)").Groups[1].Value) > 0);
        Assert.Contains("Time Elapsed: ", report);

        engine.debugLog = false;
        // With debugLog off the report is empty, even after a search.
        Assert.Equal("", engine.PrintDebugInformation());
    }

    [Theory]
    [InlineData(GameState.White, 1)]
    [InlineData(GameState.Black, -1)]
    public void EvaluateFavoursTheSideHoldingTheCentre(GameState colour, int sign)
    {
        ZobristHashing.Initialize();
        //the first line, tiles 0 to 2, holds a won tile of each side and must not end the count
        Board board = new Board().ResetBoard();
        // Cells 3 to 5 form each tile's middle row: tiles 4 and 0 get this colour's line, and tile
        // 1 gets the other colour's.
        for (int cell = 3; cell < 6; cell++)
        {
            board.pieces[4, cell] = colour;
            board.pieces[0, cell] = colour;
            board.pieces[1, cell] = colour == GameState.White ? GameState.Black : GameState.White;
        }
        // Tile results are recorded from the pieces, as in the BoardTests set-up, before Evaluate
        // reads them.
        for (int tile = 0; tile < 9; tile++)
            board.IsTileFull(tile);

        Assert.True(Isohelz3.Evaluate(board) * sign > 0);
    }

    [Theory]
    [InlineData(4)]
    [InlineData(9)]
    public void EvaluateScoresBothColoursAlike(int currentTile)
    {
        //two in a line in tile 4 with open lines beside it, for White to move, then for Black to move
        int[] scores = new int[2];
        for (int side = 0; side < 2; side++)
        {
            Board board = new Board().ResetBoard();
            board.pieces[4, 0] = board.pieces[4, 1] = side == 0 ? GameState.White : GameState.Black;
            board.isPlayerWhite = side == 0;
            board.currentTile = currentTile;
            scores[side] = Isohelz3.Evaluate(board);
        }

        Assert.True(scores[0] > 0);
        // Swapping colours and the side to move must negate the score exactly, both for a fixed
        // tile and for a free move.
        Assert.Equal(-scores[0], scores[1]);
    }
}
