using System;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace Ralvovia.Cards;

/// Растры карточки: фактура и иконки. Вшиты в сборку ресурсами card/*:
/// сборка в одном файле не отдаст неупакованное поддерево по пути на диске. Общие на всех.
public sealed class CardAssets {
    /// <summary>
    /// One shared instance for the whole process; the lazy holder defers reading resources until
    /// the first Get.
    /// </summary>
    static readonly Lazy<CardAssets> Instance = new(() => new CardAssets());

    public SKImage Grain { get; }
    /// В порядке CardMap.IconIds.
    public SKImage[] Icons => _icons.Value;
    readonly Lazy<SKImage[]> _icons;

    CardAssets() {
        Grain = Image("PlateGrain.png");
        // Icons decode on first access, not in the constructor, so a card that only needs the
        // grain texture never reads the icon resources.
        _icons = new Lazy<SKImage[]>(() => CardMap.IconIds.Select(id => Image($"icons/{id}.webp")).ToArray());
    }

    public static CardAssets Get() => Instance.Value;

    /// Не декодировался — сборка считается разбитой.
    public static SKImage Image(string name) =>
        SKImage.FromEncodedData(Data(name)) ?? throw Broken(name);

    /// Байты ресурса целиком.
    public static SKData Data(string name) {
        // A missing resource and an undecodable one both surface as the same
        // InvalidOperationException.
        using var stream = typeof(CardAssets).Assembly.GetManifestResourceStream($"card/{name}") ?? throw Broken(name);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        // The copy lets the stream and buffer be disposed while the returned SKData stays valid.
        return SKData.CreateCopy(buffer.ToArray());
    }

    static InvalidOperationException Broken(string name) => new($"Ресурс карточки {name} не прочитался");
}
