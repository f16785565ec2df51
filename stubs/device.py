#!/usr/bin/env python3
"""Stand-in for the remote (the device) on a USB serial adapter: not the real device, it plays
the device's side of the frame protocol on a pseudo-terminal linked at LINK (default /dev/ttyUSB0)
and writes the firmware it received to OUTPUT.  SIGUSR1 switches it off and on again; switched
off it answers nothing, while the half-duplex line still echoes what the program writes.
Usage: device.py OUTPUT [LINK]"""
import os, select, signal, sys, termios, time, tty, fcntl, struct

HOST, DEVICE, ALL = 0x41, 0x42, 0x4F
CONNECT, READY_RECEIVE_DATA, RECIEVED_DATA, SEND_DATA, END_SESSION = 0x55, 0x02, 0x03, 0x05, 0x10
INFO = bytes([107, 0, 12, 0, 1, 8, 228, 7, 15, 1, 104, 51, 142, 83])  # data of the sample 0x55
PENDING_LIMIT = 256  # frames not yet read by the program above this are dropped


def crc16(body):
    crc = 0xFFFF
    for b in body:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def frame(receiver, command, data=b""):
    body = bytes([receiver, DEVICE, command, len(data)]) + data
    crc = crc16(body)
    return bytes([0x8D]) + body + bytes([crc & 0xFF, crc >> 8])


def main():
    output = sys.argv[1]
    link = sys.argv[2] if len(sys.argv) > 2 else "/dev/ttyUSB0"
    master, slave = os.openpty()
    tty.setraw(slave)
    os.set_blocking(master, False)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    state = {"on": True}
    signal.signal(signal.SIGUSR1, lambda *_: state.update(on=not state["on"]))
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))

    def write(data):
        pending = struct.unpack("i", fcntl.ioctl(slave, termios.FIONREAD, b"\0" * 4))[0]
        if pending + len(data) <= PENDING_LIMIT:
            os.write(master, data)

    try:
        connecting, firmware, buf, next_connect = True, bytearray(), b"", 0.0
        while True:
            if select.select([master], [], [], 0.05)[0]:
                buf += os.read(master, 4096)
            while len(buf) >= 5 and len(buf) >= 7 + buf[4]:
                if buf[0] != 0x8D:
                    buf = buf[1:]
                    continue
                received, buf = buf[:7 + buf[4]], buf[7 + buf[4]:]
                write(received)  # half-duplex line: the program reads its own frame back
                if not state["on"]:
                    continue
                time.sleep(0.05)
                command = received[3]
                if command == READY_RECEIVE_DATA:
                    connecting = False
                    write(frame(HOST, READY_RECEIVE_DATA))
                elif command == SEND_DATA:
                    firmware += received[5:-2]
                    write(frame(HOST, RECIEVED_DATA))
                elif command == END_SESSION:
                    with open(output, "wb") as f:
                        f.write(firmware)
                    firmware = bytearray()
                    time.sleep(1)  # writing the flash
                    connecting, next_connect = True, 0.0
            if not state["on"]:
                connecting, firmware = True, bytearray()
            elif connecting and time.monotonic() >= next_connect:
                write(frame(ALL, CONNECT, INFO))
                next_connect = time.monotonic() + 0.3
    finally:
        os.remove(link)


if __name__ == "__main__":
    main()
