#!/usr/bin/env python3
# Stand-in for an RS-485 bus of ADAM-4055 modules: adam4055.py PORT SITE=DI,DO[,lrc|,site] ...
# Answers Modbus ASCII read coils at PORT (DI: coils 1-8, DO: 17-24), with a bad LRC or as site+1.
import os, pty, struct, sys

modules = {int(k): v.split(',') for k, v in (a.split('=') for a in sys.argv[2:])}
master, slave = pty.openpty()
if os.path.lexists(sys.argv[1]):
    os.remove(sys.argv[1])
os.symlink(os.ttyname(slave), sys.argv[1])
data = b''
while True:
    data += os.read(master, 256)
    while b'\r\n' in data:
        line, data = data.split(b'\r\n', 1)
        request = bytes.fromhex(line[1:].decode())
        site, function, start, count, _ = struct.unpack('>BBHHB', request)
        if sum(request) % 256 or site not in modules or function != 1:
            continue
        di, do, *fault = modules[site]
        n = (count + 7) // 8
        coils = (int(di, 0) | int(do, 0) << 16) >> start & (1 << count) - 1
        reply = bytes([site + ('site' in fault), 1, n]) + coils.to_bytes(n, 'little')
        reply += bytes([-sum(reply) % 256 ^ ('lrc' in fault)])
        os.write(master, b':' + reply.hex().upper().encode() + b'\r\n')
