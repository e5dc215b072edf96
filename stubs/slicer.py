#!/usr/bin/env python3
"""Stand-in for the slicer programs ModelLibrary runs from the command line (Orca family, Bambu
Studio, PrusaSlicer, CuraEngine/LunarSlicer, custom templates). It accepts their argument lists,
reads the model (STL, OBJ, 3MF) and the settings files it is given (JSON or INI), and writes G-code
whose header and moves come from them: layer heights, temperatures, layer count, filament used,
estimated time, and perimeters around the model's footprint centred at (100, 100).
Output goes to --output / -o, else to <--outputdir>/<model name>.gcode.
A missing or unreadable model exits with 1 and a message on stderr.
The tests name this file as the profile's slicer executable.
"""
import json, math, os, re, struct, sys, zipfile
import xml.etree.ElementTree as ElementTree

FLAGS = {"--ensure-on-bed", "--export-gcode", "--allow-newer-file", "slice"}
VALUED = {"--debug", "--orient", "--arrange", "--slice", "--outputdir", "--output", "-o", "-l", "--load", "-j",
          "--load-settings", "--load-filaments"}
NUMERIC = {"--debug", "--orient", "--arrange", "--slice"}


def parse(argv):
    options, settings, model, index = {}, [], None, 0
    while index < len(argv):
        arg = argv[index]
        if arg in VALUED and index + 1 < len(argv):
            value = argv[index + 1]
            if arg in NUMERIC and not value.isdigit():  # the next token is taken as the value, as the real command line does
                raise ValueError("invalid value for %s: %s" % (arg, value))
            if arg in ("--load", "-j", "--load-settings", "--load-filaments"):
                settings.extend(path for path in value.split(";") if path)
            elif arg == "-l":
                model = value
            else:
                options[arg] = value
            index += 2
            continue
        if arg not in FLAGS:
            model = arg
        index += 1
    return options, settings, model


def read_settings(paths):
    values = {}

    def take(key, value):
        if isinstance(value, dict) and ("default_value" in value or "value" in value):
            value = value.get("value", value.get("default_value"))
        if isinstance(value, list):
            value = value[0] if value else None
        if isinstance(value, (int, float, str)) and not isinstance(value, bool):
            values.setdefault(key, value)
        elif isinstance(value, dict):
            for inner_key, inner in value.items():
                take(inner_key, inner)

    for path in paths:
        with open(path, encoding="utf-8", errors="replace") as handle:
            text = handle.read()
        try:
            take("", json.loads(text))
        except ValueError:
            for line in text.splitlines():
                if "=" in line and not line.lstrip().startswith(("#", ";")):
                    key, value = line.split("=", 1)
                    values.setdefault(key.strip(), value.strip())
    return values


def number(values, keys, default):
    for key in keys:
        try:
            return float(str(values[key]).split(",")[0].rstrip("%"))
        except (KeyError, ValueError):
            continue
    return default


def read_model(path):
    """Vertices of the model as (x, y, z) tuples."""
    extension = os.path.splitext(path)[1].lower()
    with open(path, "rb") as handle:
        data = handle.read()
    if extension == ".stl":
        if len(data) >= 84 and len(data) == 84 + 50 * struct.unpack_from("<I", data, 80)[0]:
            count = struct.unpack_from("<I", data, 80)[0]
            return [struct.unpack_from("<3f", data, 84 + 50 * i + 12 + 12 * corner)
                    for i in range(count) for corner in range(3)]
        text = data.decode("ascii", errors="strict")
        return [tuple(map(float, match)) for match in re.findall(r"vertex\s+(\S+)\s+(\S+)\s+(\S+)", text)]
    if extension == ".obj":
        return [tuple(map(float, line.split()[1:4])) for line in data.decode().splitlines() if line.startswith("v ")]
    if extension == ".3mf":
        with zipfile.ZipFile(path) as archive:
            vertices = []
            for name in archive.namelist():
                if name.lower().endswith(".model"):
                    for element in ElementTree.fromstring(archive.read(name)).iter():
                        if element.tag.endswith("}vertex") or element.tag == "vertex":
                            vertices.append(tuple(float(element.get(axis)) for axis in "xyz"))
            return vertices
    raise ValueError("unsupported model format " + extension)


def main(argv):
    try:
        options, settings_paths, model = parse(argv)
    except ValueError as error:
        print("error: %s" % error, file=sys.stderr)
        return 1
    if not model or not os.path.isfile(model):
        print("error: model file not found: %s" % model, file=sys.stderr)
        return 1
    try:
        vertices = read_model(model)
        if not vertices:
            raise ValueError("no geometry")
    except Exception as error:
        print("error: cannot read model %s: %s" % (model, error), file=sys.stderr)
        return 1
    try:
        settings = read_settings(settings_paths)
    except OSError as error:
        print("error: cannot read settings: %s" % error, file=sys.stderr)
        return 1

    layer = number(settings, ["layer_height"], 0.2)
    first = number(settings, ["first_layer_height", "initial_layer_print_height", "layer_height_0"], layer)
    nozzle = number(settings, ["nozzle_temperature", "temperature", "material_print_temperature"], 210)
    bed = number(settings, ["bed_temperature", "hot_plate_temp", "material_bed_temperature"], 60)
    speed = number(settings, ["perimeter_speed", "outer_wall_speed", "speed_wall"], 60)
    xs, ys, zs = zip(*vertices)
    width, depth, height = max(xs) - min(xs), max(ys) - min(ys), max(zs) - min(zs)
    left, front = 100 - width / 2, 100 - depth / 2
    layers = max(1, round((height - first) / layer) + 1) if height > first else 1
    perimeter = 2 * (width + depth)
    # A 0.45 mm wide line of each layer's height, fed from 1.75 mm filament of 1.24 g/cm3.
    area = math.pi * 1.75 ** 2 / 4
    moves, z, extruded, filament = [], first, 0.0, 0.0
    for index in range(layers):
        height_now = first if index == 0 else layer
        moves.append(";LAYER:%d" % index)
        moves.append("G1 Z%.3f F600" % z)
        previous = (left, front)
        for x, y in ((left + width, front), (left + width, front + depth), (left, front + depth), (left, front)):
            filament += 0.45 * height_now * math.hypot(x - previous[0], y - previous[1]) / area
            previous = (x, y)
            moves.append("G1 X%.3f Y%.3f E%.5f F%d" % (x, y, filament, speed * 60))
        z = round(z + layer, 6)
    seconds = int(layers * perimeter / speed + layers * 2)
    grams = filament * area * 1.24 / 1000
    header = [
        "; generated by the slicer stand-in from %s" % os.path.basename(model),
        "; estimated printing time (normal mode) = %dh %dm %ds" % (seconds // 3600, seconds // 60 % 60, seconds % 60),
        "; filament used [mm] = %.2f" % filament,
        "; filament used [g] = %.2f" % grams,
        "; total layer number: %d" % layers,
        "; first_layer_height = %g" % first,
        "; layer_height = %g" % layer,
        "M140 S%g" % bed, "M104 S%g" % nozzle, "M190 S%g" % bed, "M109 S%g" % nozzle,
        "G28", "G92 E0", "G1 X%.3f Y%.3f F6000" % (left, front)]

    output = options.get("--output") or options.get("-o")
    if not output:
        directory = options.get("--outputdir") or os.path.dirname(os.path.abspath(model))
        output = os.path.join(directory, os.path.splitext(os.path.basename(model))[0] + ".gcode")
    with open(output, "w") as handle:
        handle.write("\n".join(header + moves + ["M104 S0", "M140 S0", ""]))
    print("sliced %s -> %s" % (model, output))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
