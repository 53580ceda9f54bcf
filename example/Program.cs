// Does the part of the game that hosts the engine: hands it a position and prints what it reports.
// Arguments: the position notation, the depth and the number of threads.
using System;
using Isohelz3Data;

Isohelz3 engine = new Isohelz3(int.Parse(args[2])) { debugLog = true };

engine.onEvaluationChanged = evaluation => Console.WriteLine("Evaluation: " + evaluation);
engine.onBestMoveChanged = move => Console.WriteLine("Best move: " + move.tile + " " + move.cell);
engine.onEngineLinesChanged = line => Console.WriteLine("Line: " + line);
engine.onFinishedSearch = () => Console.WriteLine("Search finished");

engine.ReceiveBoard(args[0]);
engine.TimedSearch(int.Parse(args[1]));

Console.WriteLine(engine.PrintDebugInformation());
