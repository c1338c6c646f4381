using Ralvovia.Launcher;

// Превью карточки проекта: dotnet run --project examples/Preview -- <папка проекта> <card.png>
if (args.Length != 2)
{
    Console.Error.WriteLine("Нужно: <папка проекта> <card.png>");
    return 2;
}

var result = await ProjectPreview.RenderAsync(args[0], CancellationToken.None);
File.WriteAllBytes(args[1], result.Png);
Console.WriteLine($"{args[1]}: {result.Png.Length} байт" + (result.Stored ? ", в кэше" : ""));
if (result.Problem is { } problem) Console.WriteLine(problem);
return 0;
