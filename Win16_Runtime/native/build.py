#!/usr/bin/env python3
"""Rebuilds the native whole-task runtime payload.

Compiles payload.c with Debian's x86_64-w64-mingw32-gcc into one COFF object, lays its code
and read-only sections out as one position-independent blob, appends one 5-byte rel32 JMP slot
per NativeWholeTaskRuntime.Imports entry (the PE writer fills each displacement), resolves the
object's relocations, and writes NativeWholeTaskRuntime.bin. The Exports, TargetFixups and Unwind
tables in ../NativeWholeTaskRuntime.cs are rewritten from the same object.

  python3 Win16_Runtime/native/build.py          rebuild the payload and the tables
  python3 Win16_Runtime/native/build.py --check  fail when the tracked files differ from a rebuild
"""
import os, re, struct, subprocess, sys, tempfile

HERE = os.path.dirname(os.path.abspath(__file__))
CS = os.path.join(HERE, "..", "NativeWholeTaskRuntime.cs")
BIN = os.path.join(HERE, "NativeWholeTaskRuntime.bin")
CC = os.environ.get("CC", "x86_64-w64-mingw32-gcc")
FLAGS = ["-O2", "-ffreestanding", "-nostdlib", "-fno-ident", "-fno-jump-tables", "-fno-stack-protector",
         "-fno-tree-loop-distribute-patterns", "-mno-stack-arg-probe", "-mgeneral-regs-only", "-mcmodel=small",
         "-Wall", "-Wno-unused-function"]
# REL32 and REL32_1..REL32_5: rel32 measured from the end of the field plus 0..5 trailing bytes.
REL32 = {4: 0, 5: 1, 6: 2, 7: 3, 8: 4, 9: 5}
ADDR32NB = 3


def compile_object(directory):
    obj = os.path.join(directory, "payload.o")
    subprocess.run([CC, *FLAGS, "-c", os.path.join(HERE, "payload.c"), "-o", obj], check=True)
    return open(obj, "rb").read()


def parse(data):
    nsec, symptr, nsym = struct.unpack_from("<2xHxxxxII", data, 0)
    strtab = symptr + nsym * 18
    def name(raw):
        if raw[:4] == b"\0\0\0\0":
            off = struct.unpack_from("<I", raw, 4)[0]
            return data[strtab + off:data.index(b"\0", strtab + off)].decode()
        return raw.rstrip(b"\0").decode()
    sections = []
    for i in range(nsec):
        raw = data[20 + i * 40:60 + i * 40]
        n = raw[:8].rstrip(b"\0").decode()
        if n.startswith("/"):
            off = int(n[1:])
            n = data[strtab + off:data.index(b"\0", strtab + off)].decode()
        size, ptr, rptr, _, nrel, _, chars = struct.unpack_from("<8x8xIIIIHHI", raw)
        body = b"" if chars & 0x80 else data[ptr:ptr + size]
        relocs = [struct.unpack_from("<IIH", data, rptr + r * 10) for r in range(nrel)]
        sections.append(dict(name=n, size=size, data=bytearray(body), relocs=relocs, chars=chars,
                             align=1 << max(((chars >> 20) & 0xF) - 1, 0)))
    symbols, i = {}, 0
    while i < nsym:
        raw = data[symptr + i * 18:symptr + i * 18 + 18]
        value, secnum, _, storage, aux = struct.unpack_from("<IhHBB", raw, 8)
        symbols[i] = (name(raw[:8]), value, secnum, storage)
        i += 1 + aux
    return sections, symbols


def imports_from_cs(text):
    return re.findall(r'\("[^"]+", "[^"]+", "([^"]+)"\)', text.split("Imports { get; }", 1)[1])


def build():
    text = open(CS, encoding="utf-8").read()
    targets = imports_from_cs(text)
    with tempfile.TemporaryDirectory() as directory:
        sections, symbols = parse(compile_object(directory))
    code = [s for s in sections if s["name"].startswith(".text")]
    rodata = [s for s in sections if s["name"].startswith((".rdata", ".rodata"))]
    for s in sections:
        if s not in code and s not in rodata and not s["name"].startswith((".pdata", ".xdata")) and s["size"]:
            raise SystemExit(f"payload holds code and read-only data only; section {s['name']} is not allowed")
    blob = bytearray()
    for s in code + rodata:
        while len(blob) % max(s["align"], 1):
            blob.append(0xCC if s in code else 0)
        s["base"] = len(blob)
        blob += s["data"]
    slots = {}
    for target in targets:
        slots[target] = len(blob)
        blob += b"\xE9\0\0\0\0"

    def address(index):
        name, value, secnum, _ = symbols[index]
        if secnum > 0:
            section = sections[secnum - 1]
            if "base" not in section:
                raise SystemExit(f"reference into unplaced section {section['name']}")
            return section["base"] + value
        if name in slots:
            return slots[name]
        raise SystemExit(f"unresolved external '{name}': Win32 calls go only through Imports")

    for s in code + rodata:
        for offset, index, kind in s["relocs"]:
            if kind not in REL32:
                raise SystemExit(f"relocation type {kind} in {s['name']} is not position-independent")
            place = s["base"] + offset
            addend = struct.unpack_from("<i", blob, place)[0]
            struct.pack_into("<i", blob, place, address(index) + addend - (place + 4 + REL32[kind]))

    unwind = []
    for pdata in (s for s in sections if s["name"].startswith(".pdata")):
        fields = {}
        for offset, index, kind in pdata["relocs"]:
            if kind != ADDR32NB:
                raise SystemExit("unexpected .pdata relocation")
            _, value, secnum, _ = symbols[index]
            fields[offset] = (sections[secnum - 1], value + struct.unpack_from("<I", pdata["data"], offset)[0])
        for entry in range(0, pdata["size"], 12):
            (bsec, begin), (_, end), (usec, info) = fields[entry], fields[entry + 4], fields[entry + 8]
            raw = usec["data"]
            length = 4 + 2 * ((raw[info + 2] + 1) & ~1)
            if raw[info] >> 3:
                raise SystemExit("unwind info with handlers or chains is not supported")
            unwind.append((bsec["base"] + begin, bsec["base"] + end, bytes(raw[info:info + length])))
    exports = sorted((symbols[i][1] + sections[symbols[i][2] - 1]["base"], symbols[i][0]) for i in symbols
                     if symbols[i][0].startswith("__win16_") and symbols[i][2] > 0 and symbols[i][3] == 2
                     and sections[symbols[i][2] - 1] in code)
    # Each slot's relocation is its displacement, one byte past the E9.
    fixups = [(t, slots[t] + 1) for t in targets]
    return bytes(blob), rewrite(text, exports, fixups, sorted(unwind))


def rewrite(text, exports, fixups, unwind):
    def table(marker, lines):
        nonlocal text
        start = text.index("\n    {\n", text.index(marker)) + 7
        end = text.index("    };", start)
        text = text[:start] + "".join(lines) + text[end:]
    table("Exports { get; }", [f'        ["{n}"] = {o},\n' for o, n in exports])
    table("TargetFixups { get; }", [f'        ["{n}"] = {o},\n' for n, o in fixups])
    table("Unwind { get; }", [f'        (0x{b:04x}, 0x{e:04x}, Convert.FromHexString("{i.hex()}")),\n'
                              for b, e, i in unwind])
    return text


def main():
    blob, text = build()
    if "--check" in sys.argv:
        same = open(BIN, "rb").read() == blob and open(CS, encoding="utf-8").read() == text
        print("native payload matches a rebuild" if same else "native payload or its tables differ from a rebuild")
        sys.exit(0 if same else 1)
    open(BIN, "wb").write(blob)
    open(CS, "w", encoding="utf-8", newline="\n").write(text)
    print(f"{BIN}: {len(blob)} bytes")


if __name__ == "__main__":
    main()
