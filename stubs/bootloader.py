#!/usr/bin/env python3
"""Stand-in for the board's serial bootloader, the device that ComDownload flashes.

It opens a pseudo-terminal and prints its port path as the first line of output.  It sends
"U" about every 0.2 s until it reads "B", then answers "R" (flash erased) and reads the
records that ComDownload sends as raw bytes: a length byte L, then L+4 more bytes (address,
type, data, checksum).  A record whose bytes sum to 0 modulo 256 is answered "S" and printed
in hex; any other is answered "F", and the stand-in goes back to sending "U".  It runs until
it is ended.
"""
import os
import select
import tty


def read(fd, count):
    data = b""
    while len(data) < count:
        data += os.read(fd, count - len(data))
    return data


def main():
    master, slave = os.openpty()
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    while True:
        while True:
            os.write(master, b"U\r\n")
            if select.select([master], [], [], 0.2)[0] and b"B" in os.read(master, 64):
                break
        os.write(master, b"R\r\n")
        while True:
            length = read(master, 1)
            record = length + read(master, length[0] + 4)
            if sum(record) % 256:
                os.write(master, b"F\r\n")
                break
            os.write(master, b"S\r\n")
            print(record.hex().upper(), flush=True)


main()
