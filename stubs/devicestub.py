# Shared part of the stand-ins stubs/adb and stubs/hdc for Android's adb and HarmonyOS's hdc with their devices, for
# trying and testing the app without a phone: state in $DEVICE_STUB_STATE (default /tmp/device-stub)/<tool>.json,
# device files under files/<tool>/<device key>/<path>, port forward relays, screen images.
import contextlib, fcntl, json, os, shutil, socket, struct, subprocess, sys, threading, time, zlib

ROOT = os.environ.get('DEVICE_STUB_STATE') or '/tmp/device-stub'
# A new state's device per tool: key, model, the ends of its two log lines.
FIRST = {'adb': ('emulator-5554', 'Pixel 7', 'ActivityManager: Start proc', 'System.out: hello'),
         'hdc': ('23E0224B15000001', 'Mate 60', 'C01406/Render: frame done', 'A00001/Demo: hello')}


def new_device(model):
    return {'model': model, 'packages': {}, 'stops': [], 'launches': [], 'log': [], 'processes': {},
            'screenshot_blocked': False, 'screen': [36, 64], 'sockets': {}, 'forwards': {}}


def new_state(tool):
    key, model, end1, end2 = FIRST[tool]
    dev = dict(new_device(model), processes={'1234': 'system_server'},
               log=['12-14 02:41:20.123  1234  1250 I ' + end1, '12-14 02:41:21.456  4321  4330 D ' + end2])
    return {'devices': {key: dev}, 'unreachable': []}


@contextlib.contextmanager
def state(tool):
    """The tool's state under its lock, written back when changed."""
    os.makedirs(ROOT, exist_ok=True)
    path = os.path.join(ROOT, tool + '.json')
    with open(path + '.lock', 'a') as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        try:
            with open(path) as f:
                old = f.read()
        except FileNotFoundError:
            old = ''
        st = json.loads(old) if old else new_state(tool)
        yield st
        new = json.dumps(st, indent=2)
        if new != old:
            with open(path + '.tmp', 'w') as f:
                f.write(new)
            os.replace(path + '.tmp', path)


def main(tool, run):
    """run(state, args) under the lock; a callable result (a following log) runs after."""
    with state(tool) as st:
        res = run(st, sys.argv[1:])
    sys.exit(res() if callable(res) else res or 0)


def dev_file(tool, key, path, data=None):
    """The local path of a device file; writes data to it when given."""
    path = os.path.join(ROOT, 'files', tool, key, path.lstrip('/'))
    if data is not None:
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, 'wb') as f:
            f.write(data)
    return path


def remove(tool, key, path):
    with contextlib.suppress(FileNotFoundError):
        os.remove(dev_file(tool, key, path))


def pull(tool, key, path, local):
    """Copies a device file to local (file or folder): its size, None when missing."""
    src = dev_file(tool, key, path)
    if os.path.isfile(src):
        shutil.copy(src, local)
        return os.path.getsize(src)


def package(path, exts):
    """The package name of a zip file with one of the extensions, else None."""
    with open(path, 'rb') as f:
        if path.endswith(exts) and f.read(2) == b'PK':
            return os.path.splitext(os.path.basename(path))[0]


def options(words, names, extra):
    """The options in names (one value each) and extras (EXTRA KEY VALUE) of am/aa start."""
    opts, extras, it = {}, {}, iter(words)
    for word in it:
        if word == extra:
            name = next(it, '')
            extras[name] = next(it, '')
        elif word in names:
            opts[word] = next(it, '')
    return opts, extras


def ps(dev, words):
    """ps --pid N -o name; whether it was found."""
    pid = words[words.index('--pid') + 1] if '--pid' in words[:-1] else ''
    name = dev['processes'].get(pid)
    print('NAME' + ('\n' + name if name else ''))
    return name is not None


def unix_sockets(dev):
    print('Num       RefCount Protocol Flags    Type St Inode Path')
    for i, name in enumerate(['jdwp-control'] + list(dev['sockets'])):
        print('0000000000000000: 00000002 00000000 00010000 0001 01 %d @%s' % (123456 + i, name))


def tail(tool, key):
    """Prints the device's log, then every 0.3 s what was added, until killed."""
    n = 0
    try:
        while True:
            with state(tool) as st:
                log = st['devices'].get(key, {}).get('log', [])
            if len(log) < n:  # cleared
                n = 0
            for line in log[n:]:
                print(line)
            n = len(log)
            sys.stdout.flush()
            time.sleep(0.3)
    except (BrokenPipeError, KeyboardInterrupt):
        os._exit(0)


def png(w, h):
    """An RGB PNG of w x h with a simple gradient."""
    def chunk(kind, data):
        return struct.pack('>I', len(data)) + kind + data + struct.pack('>I', zlib.crc32(kind + data))
    rows = b''.join(b'\0' + b''.join(bytes((x * 255 // w, y * 255 // h, 160)) for x in range(w)) for y in range(h))
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', w, h, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b''))


def jpeg(w, h):
    """A baseline grayscale JPEG of w x h in grey 192: every 8x8 block holds only its DC coefficient."""
    def seg(marker, data):
        return bytes((0xff, marker)) + struct.pack('>H', len(data) + 2) + data
    d = 192 - 128  # each block's DC: 8 x (sample - 128), over the quantiser 8; only the first block's differs from 0
    # Huffman codes: DC difference size 0 -> '0', size of d -> '10'; AC end of block -> '0'.
    bits = '10' + format(d, 'b') + '0' + '00' * (-(-w // 8) * -(-h // 8) - 1)
    bits += '1' * (-len(bits) % 8)
    scan = int(bits, 2).to_bytes(len(bits) // 8, 'big').replace(b'\xff', b'\xff\x00')
    return (b'\xff\xd8' + seg(0xe0, b'JFIF\x00\x01\x01\x00\x00\x01\x00\x01\x00\x00')
            + seg(0xdb, b'\x00' + b'\x08' * 64)  # one quantisation table, all 8
            + seg(0xc0, struct.pack('>BHHBBBB', 8, h, w, 1, 1, 0x11, 0))
            + seg(0xc4, bytes([0x00, 1, 1] + [0] * 14 + [0, d.bit_length()]))
            + seg(0xc4, bytes([0x10, 1] + [0] * 15 + [0]))
            + seg(0xda, bytes([1, 1, 0x00, 0, 63, 0])) + scan + b'\xff\xd9')


def forward(tool, key, local, remote):
    """Listens on 127.0.0.1:PORT and starts a detached relay: its pid, None when the port is taken."""
    s = socket.socket()
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    try:
        s.bind(('127.0.0.1', int(local.split(':')[1])))
        s.listen(16)
    except OSError:
        return None
    p = subprocess.Popen([sys.executable, os.path.abspath(__file__), '__relay', tool, key,
                          remote.split(':', 1)[1], str(s.fileno())], pass_fds=[s.fileno()], start_new_session=True,
                         stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    return p.pid


def unforward(pid, local):
    """Kills the relay and waits (up to 2 s) until its port is closed."""
    with contextlib.suppress(OSError):
        os.kill(pid, 9)
    for _ in range(100):
        with socket.socket() as c:
            if c.connect_ex(('127.0.0.1', int(local.split(':')[1]))):
                return
        time.sleep(0.02)


def relay(tool, key, name, fd):
    srv = socket.socket(fileno=int(fd))
    while True:
        conn = srv.accept()[0]
        threading.Thread(target=serve, args=(tool, key, name, conn), daemon=True).start()


def serve(tool, key, name, conn):
    """Relays a connection to the socket name's address now (closed when it has none)."""
    with state(tool) as st:
        addr = st['devices'].get(key, {}).get('sockets', {}).get(name)
    with contextlib.suppress(OSError):
        if addr:
            host, port = addr.rsplit(':', 1)
            with socket.create_connection((host, int(port))) as up:
                t = threading.Thread(target=pipe, args=(conn, up))
                t.start()
                pipe(up, conn)
                t.join()
    conn.close()


def pipe(a, b):
    try:
        while data := a.recv(65536):
            b.sendall(data)
        b.shutdown(socket.SHUT_WR)
    except OSError:
        for s in (a, b):
            with contextlib.suppress(OSError):
                s.shutdown(socket.SHUT_RDWR)


if __name__ == '__main__' and sys.argv[1:2] == ['__relay']:
    relay(*sys.argv[2:6])
