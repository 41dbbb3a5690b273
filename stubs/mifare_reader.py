#!/usr/bin/env python3
# Stand-in for the Mifare card reader module, which these machines don't have: it opens a
# pseudo-terminal, links LINK to it, and answers the reader's serial frames for one Mifare 1K card
# that it keeps in memory while it runs.
# Usage: mifare_reader.py LINK [UID in hex]
import os
import sys
import tty

KEY = bytes.fromhex("FFFFFFFFFFFF")
# The data bytes each command takes, between the command byte and the checksum
DATA_LENGTH = {0x01: 0, 0x02: 8, 0x03: 1, 0x04: 17, 0x05: 1, 0x06: 5, 0x08: 5, 0x09: 5}
# The reply to a frame with this command comes with its checksum spoiled, as noise on the line would
NOISE = 0xEE


def xor(data):
    checksum = 0
    for b in data:
        checksum ^= b
    return checksum


def value_block(value, address):
    """The Mifare value-block layout: value, inverted value, value, then the address, inverted, again and inverted."""
    inverted = bytes(b ^ 0xFF for b in value)
    return value + inverted + value + bytes([address, address ^ 0xFF, address, address ^ 0xFF])


class Card:
    def __init__(self, uid):
        self.uid = uid
        self.blocks = [bytearray(16) for _ in range(64)]
        self.blocks[0][0:4] = uid
        for sector in range(16):
            self.blocks[4 * sector + 3][0:6] = KEY
            self.blocks[4 * sector + 3][10:16] = KEY
        self.sector = None

    def answer(self, command, data):
        """Does one command; returns the reply's status and data."""
        if command == 0x01:
            self.sector = None
            return 0x00, self.uid + b"\x01"
        if command == 0x02:
            sector, offset, key = data[0], {0xAA: 0, 0xBB: 10}.get(data[1]), data[2:]
            self.sector = None
            if sector < 16 and offset is not None and self.blocks[4 * sector + 3][offset:offset + 6] == key:
                self.sector = sector
                return 0x02, b""
            return 0x03, b""
        block = data[0]
        if block // 4 != self.sector:
            return 0x0D, b""
        content = self.blocks[block]
        if command == 0x04:
            content[:] = data[1:]
        if command in (0x03, 0x04):
            return 0x00, bytes(content)
        if command == 0x06:
            content[:] = value_block(data[1:], block)
            return 0x00, data[1:]
        if content != value_block(content[0:4], content[12]):
            return 0x0E, b""
        value = int.from_bytes(content[0:4], "little")
        if command != 0x05:
            amount = int.from_bytes(data[1:], "little")
            value = (value + amount if command == 0x08 else value - amount) % 2 ** 32
            content[:] = value_block(value.to_bytes(4, "little"), content[12])
        return 0x00, value.to_bytes(4, "little")


def read(fd, count):
    data = b""
    while len(data) < count:
        data += os.read(fd, count - len(data))
    return data


def main():
    card = Card(bytes.fromhex(sys.argv[2] if len(sys.argv) > 2 else "A1B2C3D4"))
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(sys.argv[1]):
        os.remove(sys.argv[1])
    os.symlink(os.ttyname(slave), sys.argv[1])
    while True:
        if read(master, 1) != b"\xBA":
            continue
        length = read(master, 1)
        if length[0] < 2:
            continue
        frame = b"\xBA" + length + read(master, length[0])
        command, data = frame[2], frame[3:-1]
        if xor(frame[:-1]) != frame[-1]:
            status, reply = 0xF0, b""
        elif DATA_LENGTH.get(command) != len(data):
            status, reply = 0xF1, b""
        else:
            status, reply = card.answer(command, data)
        reply = bytes([0xBD, len(reply) + 3, command, status]) + reply
        os.write(master, reply + bytes([xor(reply) ^ (0xFF if command == NOISE else 0)]))


if __name__ == "__main__":
    main()
