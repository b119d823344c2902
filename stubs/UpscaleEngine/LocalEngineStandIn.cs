// Stand-in for the local upscale engine program (realesrgan-ncnn-vulkan) that XView runs from its
// Upscale folder (LocalEngineLayout). The real engine is a separate download that needs a Vulkan
// device, so this is a plain stand-in with the command line LocalUpscaleArguments builds:
//
//   realesrgan-ncnn-vulkan -i IN -o OUT -n MODEL -m MODELDIR -s SCALE -f png|jpg|webp [-t TILE] [-j L:P:S]
//
// It checks that the model's files are in MODELDIR (the model itself is not used), resizes the image
// by SCALE with SkiaSharp tile by tile (TILE input pixels a side; none means the whole image at once)
// and prints the percentage done ("50.00%") on stderr after each tile.
//
// Built, its output folder is laid out as the App's Upscale folder (the program and models/): copy it
// as "Upscale" beside XView.exe.
using System.Globalization;
using SkiaSharp;

namespace XView.Stubs.UpscaleEngine;

public static class LocalEngineStandIn
{
    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var index = 0; index + 1 < args.Length; index += 2)
        {
            options[args[index]] = args[index + 1];
        }

        if (!options.TryGetValue("-i", out var input) || !options.TryGetValue("-o", out var output))
        {
            Console.Error.WriteLine("Usage: realesrgan-ncnn-vulkan -i infile -o outfile -n model -m model-path -s scale -f format [-t tile-size]");
            return 1;
        }

        var scale = int.Parse(Option("-s", "4"), CultureInfo.InvariantCulture);
        var tile = int.Parse(Option("-t", "0"), CultureInfo.InvariantCulture);
        var model = Path.Combine(Option("-m", "models"), Option("-n", "realesr-animevideov3"));
        // A family of strengths stores one file per scale; a single model its own name.
        if (!File.Exists($"{model}-x{scale}.param") && !File.Exists(model + ".param"))
        {
            Console.Error.WriteLine($"load model {model} failed");
            return 255;
        }

        using var source = SKBitmap.Decode(input);
        if (source is null || scale < 1)
        {
            Console.Error.WriteLine($"decode image {input} failed");
            return 255;
        }

        var side = tile > 0 ? tile : Math.Max(source.Width, source.Height);
        var columns = (source.Width + side - 1) / side;
        var rows = (source.Height + side - 1) / side;
        using var target = new SKBitmap(source.Width * scale, source.Height * scale);
        using (var canvas = new SKCanvas(target))
        using (var image = SKImage.FromBitmap(source))
        {
            for (var index = 0; index < columns * rows; index++)
            {
                var from = SKRectI.Create(index % columns * side, index / columns * side, side, side);
                from.Intersect(SKRectI.Create(source.Width, source.Height));
                var to = SKRect.Create(from.Left * scale, from.Top * scale, from.Width * scale, from.Height * scale);
                canvas.DrawImage(image, from, to, new SKSamplingOptions(SKCubicResampler.Mitchell));
                Console.Error.WriteLine(((index + 1) * 100d / (columns * rows)).ToString("0.00", CultureInfo.InvariantCulture) + "%");
            }
        }

        var format = Option("-f", "png") switch
        {
            "jpg" => SKEncodedImageFormat.Jpeg,
            "webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png,
        };
        using var data = target.Encode(format, 95);
        using (var file = File.Create(output))
        {
            data.SaveTo(file);
        }

        return 0;

        string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;
    }
}
