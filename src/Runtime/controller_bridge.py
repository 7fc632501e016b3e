"""LiveFlow controller bridge.

Runs the runtime's own controller ($LIVEFLOW_ORIGINAL_SCREEN/controller.py) in
this process as __main__, with the same --config argument. The data folder goes
ahead of the screen folder on the import path, so the controller imports the
staged (low-latency) engine.py while the original stays untouched. Stdin reaches
the controller untouched; each {"state": ...} line on stdout gains the governor
report as "mfg_governor", every other line passes as it is.
"""
import json
import os
import runpy
import sys
import threading

DATA = os.environ.get("DLSS_MANAGER_SCREEN_DATA") or os.path.dirname(os.path.abspath(__file__))
SCREEN = os.environ.get("LIVEFLOW_ORIGINAL_SCREEN") or os.getcwd()
import governor_core  # the bridge's own folder, first on the path


def config_path(argv):
    for i, arg in enumerate(argv):
        if arg == "--config" and i + 1 < len(argv):
            return argv[i + 1]
    return None


def mark_embedded(path):
    """Sets the setting the patched engine block reads."""
    if not path:
        return
    try:
        with open(path, encoding="utf-8") as f:
            cfg = json.load(f)
        cfg["_manager_embedded"] = True
        with open(path, "w", encoding="utf-8") as f:
            json.dump(cfg, f, indent=2)
    except (OSError, ValueError) as e:
        sys.stderr.write("bridge: config not marked: %s\n" % e)


def filter_line(line):
    try:
        msg = json.loads(line)
    except ValueError:
        return line
    if isinstance(msg, dict) and isinstance(msg.get("state"), dict):
        msg["state"]["mfg_governor"] = governor_core.report(msg["state"])
        return json.dumps(msg)
    return line


class StateFilter:
    """Line-buffered stdout that adds the governor report to state lines."""

    def __init__(self, out):
        self._out = out
        self._pending = ""
        self._lock = threading.Lock()

    def write(self, text):
        with self._lock:
            self._pending += text
            while "\n" in self._pending:
                line, self._pending = self._pending.split("\n", 1)
                self._out.write(filter_line(line) + "\n")
                self._out.flush()
        return len(text)

    def flush(self):
        self._out.flush()

    def __getattr__(self, name):
        return getattr(self._out, name)


def main():
    mark_embedded(config_path(sys.argv[1:]))
    for folder in (SCREEN, DATA):
        while folder in sys.path:
            sys.path.remove(folder)
        sys.path.insert(0, folder)
    sys.stdout = StateFilter(sys.stdout)
    controller = os.path.join(SCREEN, "controller.py")
    sys.argv = [controller] + sys.argv[1:]
    try:
        runpy.run_path(controller, run_name="__main__")
    finally:
        sys.stdout.flush()


if __name__ == "__main__":
    main()
