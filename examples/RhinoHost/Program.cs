// The host's part, as Rhino plays it: a headless document with one box Brep for each
// --box x0,y0,z0,x1,y1,z1, the plug-in and its commands constructed, then standard input read
// line by line: a command name runs that command, whose prompts and dialogs read the next lines.
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using RhinoLbmPlugin;

var doc = RhinoDoc.CreateHeadless(null);
for (var index = 0; index + 1 < args.Length; index += 2)
{
    if (args[index] != "--box")
    {
        continue;
    }

    var values = args[index + 1].Split(',').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
    doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(values[0], values[1], values[2]), new Point3d(values[3], values[4], values[5])))!);
}

_ = new Plugin();
foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Command)) && !type.IsAbstract))
{
    Activator.CreateInstance(type);
}

string? line;
while ((line = Console.ReadLine()) is not null)
{
    if (line.Trim().Length > 0 && !RhinoApp.RunScript(line, true))
    {
        Console.WriteLine("Unknown command: " + line.Trim());
    }
}

foreach (var obj in doc.Objects)
{
    Console.WriteLine($"{obj.ObjectType}\t{obj.Attributes.Name}\t{obj.Attributes.GetUserString("FastWindObjectType")}");
}
