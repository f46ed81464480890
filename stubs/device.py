#!/usr/bin/env python3
"""STAND-IN for a target device on a serial port: no device is attached to this machine.

usage: device.py TARGET COMn DIR OUT.hex

Holds the master end of a pseudo-terminal and links its other end as DIR/COMn, the file that the
win32 stand-in opens for COMn (WIN32_COMPORTS=DIR). It answers as the one TARGET it is started for
(a target name of the main window, such as CGM85, DAD141 or H8-3664):
- the standard dialog of StdPrgrm: OP<n>, ID (answered "D:xxxx"), IV330130, IV (answered
  "V:xxxx"), the erase commands, L and P, Intel HEX records, the end record, C, R and G;
- the H8 boot exchange of h83664Prgrm: 0x00 answered 0x00, 0x55 answered 0xAA, the kernel size
  and the kernel echoed byte by byte, 0xAA after it, then 0x20 acknowledged with 0x06, records
  and G as above.
Every record is checked, stored and acknowledged with 0x06 (a bad one is answered 'R'). What the
device holds is written to OUT.hex as Intel HEX when the dialog ends (end record, R or G).
It prints "ready" once the port is linked, then each command other than a record as it comes,
and unlinks the port when it ends.
"""
import os
import signal
import sys
import tty

IDS = {'DAD141': 0x1410, 'WCN122': 0x1210, 'DAP191': 0x1910, 'LDM64': 0x6410, 'LDM88': 0x8810,
       'EGM87': 0x8710, 'EGM87.2': 0x8720, 'PGM86': 0x8610, 'CGM85': 0x8510, 'DAS72': 0x7210}
H8 = ('H8-3664', 'H8-3687')
ACK = b'\x06'


class Device:
    def __init__(self, target, out, send):
        self.target, self.out, self.send = target, out, send
        self.memory = {}
        self.base = 0
        self.line = b''
        # H8 boot phases: sync, size, kernel, then loaded (records).
        self.boot = 'sync' if target in H8 else None
        self.size = self.count = 0

    def feed(self, data):
        for b in data:
            if self.boot in ('sync', 'size', 'kernel'):
                self.boot_byte(b)
            elif b in (0x0d, 0x0a):
                if self.line:
                    self.command(self.line.decode('ascii', 'replace'))
                self.line = b''
            elif b == 0x55 and self.boot and not self.line:
                self.send(b'\xaa')
            elif b == 0x20 and self.boot and not self.line:
                self.send(ACK)
            elif 0x20 < b < 0x7f:
                self.line += bytes([b])

    def boot_byte(self, b):
        if self.boot == 'sync':
            if b == 0x00:
                self.send(b'\x00')
            elif b == 0x55:
                self.send(b'\xaa')
                self.boot, self.size, self.count = 'size', 0, 0
        elif self.boot == 'size':
            self.size = (self.size << 8) | b
            self.count += 1
            self.send(bytes([b]))
            if self.count == 2:
                self.boot, self.count = 'kernel', 0
        else:
            self.count += 1
            if self.count < self.size:
                self.send(bytes([b]))
            else:
                self.send(bytes([b, 0xaa]))
                self.boot = 'loaded'

    def command(self, line):
        if line.startswith(':'):
            return self.record(line)
        print(line, flush=True)
        word = line.upper()
        if word.startswith('OP') or word == 'IV330130':
            self.send(b'OK\r\n')
        elif word == 'ID':
            self.send(b'D:%04X\r\n' % IDS.get(self.target, 0))
        elif word == 'IV':
            self.send(b'V:0100\r\n')
        elif word in ('E', 'ERASE', 'ERASE1'):
            self.memory.clear()
            self.send(ACK)
        elif word in ('L', 'P', 'C'):
            self.send(ACK)
        elif word in ('R', 'G'):
            self.save()
            if word == 'R':
                self.send(ACK)

    def record(self, line):
        try:
            raw = bytes.fromhex(line[1:])
        except ValueError:
            raw = b''
        if len(raw) < 5 or len(raw) != raw[0] + 5 or sum(raw) & 0xff:
            self.send(b'R')
            return
        offset, kind, data = raw[1] << 8 | raw[2], raw[3], raw[4:-1]
        if kind == 0:
            for i, value in enumerate(data):
                self.memory[self.base + offset + i] = value
        elif kind == 4:
            self.base = (data[0] << 8 | data[1]) << 16
        elif kind == 1:
            self.save()
        self.send(ACK)

    def save(self):
        lines, upper, addresses = [], None, sorted(self.memory)
        i = 0
        while i < len(addresses):
            start = addresses[i]
            run = [self.memory[start]]
            while (i + len(run) < len(addresses) and addresses[i + len(run)] == start + len(run)
                   and len(run) < 16 and (start + len(run)) & 0xffff):
                run.append(self.memory[start + len(run)])
            if start >> 16 != upper:
                upper = start >> 16
                lines.append(hex_record(0, 4, bytes([upper >> 8, upper & 0xff])))
            lines.append(hex_record(start & 0xffff, 0, bytes(run)))
            i += len(run)
        lines.append(':00000001FF')
        with open(self.out, 'w') as f:
            f.write('\n'.join(lines) + '\n')


def hex_record(offset, kind, data):
    raw = bytes([len(data), offset >> 8, offset & 0xff, kind]) + data
    return ':' + raw.hex().upper() + '%02X' % (-sum(raw) & 0xff)


def main():
    target, port, folder, out = sys.argv[1:5]
    master, slave = os.openpty()
    tty.setraw(slave)
    os.makedirs(folder, exist_ok=True)
    link = os.path.join(folder, port)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    device = Device(target, out, lambda data: os.write(master, data))
    print('ready', flush=True)
    try:
        while True:
            device.feed(os.read(master, 4096))
    finally:
        os.remove(link)


if __name__ == '__main__':
    main()
