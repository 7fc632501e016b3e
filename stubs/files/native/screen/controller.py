"""Stand-in for the runtime's engine controller (the real one drives the GPU engine).

Loads --config into its settings, applies the manager's stdin commands, writes a
state line every 100 ms with figures computed plainly from the settings, and logs
each command to Screen.log in $DLSS_MANAGER_SCREEN_DATA.
"""
import json
import os
import sys
import threading
import time

import engine

PARAMS = ("intensity", "local_tone", "local_structure", "skin_structure")
PROFILES = ["Natural", "Vivid", "Extreme / Overdrive", "Cinematic"]
MONITORS = {"Display 1 (1920x1080)": (1920, 1080), "Display 2 (2560x1440)": (2560, 1440)}
WINDOWS = ["1A2B3C:Stand-in Game", "4D5E6F:Stand-in Editor"]
GPUS = ["Stand-in GPU 0", "Stand-in GPU 1"]
LOG = os.path.join(os.environ.get("DLSS_MANAGER_SCREEN_DATA", "."), "Screen.log")

lock = threading.Lock()
out_lock = threading.Lock()


def log(text):
    with open(LOG, "a", encoding="utf-8") as f:
        f.write("%s  [screen] %s\n" % (time.strftime("%H:%M:%S"), text))


def emit(message):
    with out_lock:
        sys.stdout.write(json.dumps(message) + "\n")
        sys.stdout.flush()


def load_settings(argv):
    path = argv[argv.index("--config") + 1] if "--config" in argv else None
    settings = {}
    if path:
        with open(path, encoding="utf-8") as f:
            settings = json.load(f)
    settings["params"] = {k: settings.pop(k) for k in PARAMS if k in settings}
    names = list(MONITORS)
    monitor = settings.get("monitor", 0)
    settings["monitor"] = names[monitor] if isinstance(monitor, int) and 0 <= monitor < len(names) else names[0]
    settings.setdefault("window", "")
    settings.setdefault("gpu", GPUS[0])
    return settings


def apply(settings, cmd):
    """Applies one command; returns False on quit."""
    if "set" in cmd:
        key, value = cmd["set"], cmd.get("value")
        log("set %s = %s" % (key, json.dumps(value)))
        if key in PARAMS:
            settings["params"][key] = value
        elif key == "monitor":
            if value in MONITORS:
                settings["monitor"], settings["window"], settings["error"] = value, "", ""
            else:
                settings["error"] = "Unknown monitor: %s" % value
        elif key == "window":
            if value in WINDOWS:
                settings["window"], settings["error"] = value, ""
            else:
                settings["error"] = "Window not found: %s" % value
        else:
            settings[key] = value
        return True
    action = cmd.get("action")
    if action == "quit":
        log("quit")
        return False
    if action == "retry_source":
        log("source: %s" % (settings["window"] or settings["monitor"]))
    else:
        log("action %s" % json.dumps(cmd))
    return True


def figures(settings):
    passes = max(1, int(settings.get("passes", 1)))
    scale = float(settings.get("work_scale", 1.0))
    load_ms = 2.0 + 3.0 * passes * scale
    mfg = bool(settings.get("flow_mfg"))
    mult = int(settings.get("flow_multiplier", 2)) if mfg else 1
    live = 1000.0 / load_ms
    limit = int(settings.get("frame_limit", 0) or 0)
    if limit > 0:
        live = min(live, limit / mult)
    latency = load_ms + 1000.0 / live * (1 if settings.get("low_latency") else 4)
    return live, live * mult, mult, load_ms, latency


def state(settings, eng):
    live, display, mult, load_ms, latency = figures(settings)
    w, h = MONITORS[settings["monitor"]]
    scale = float(settings.get("work_scale", 1.0))
    st = {k: v for k, v in settings.items() if not k.startswith("_") and k != "window"}
    st.update({
        "profiles": PROFILES, "monitors": list(MONITORS), "windows": WINDOWS,
        "window_current": settings["window"], "gpus": GPUS,
        "gpu_text": "%s · stand-in runtime" % settings["gpu"],
        "screen_size": "%dx%d" % (w, h), "work_size": "%dx%d" % (round(w * scale), round(h * scale)),
        "live_fps": round(live, 1), "display_fps": round(display, 1),
        "running_multiplier": mult if mult > 1 else 0,
        "latency_ms": {"avg": round(latency, 1)}, "perf_ms": dict(engine.PERF_MS),
        "gpu_util": round(min(100.0, load_ms * live / 10.0), 1),
    })
    eng.state.work_ms = load_ms
    return st


def read_commands(settings, stop):
    for line in iter(sys.stdin.readline, ""):
        try:
            cmd = json.loads(line)
        except ValueError:
            emit({"error": "bad command: %s" % line.strip()})
            continue
        with lock:
            if not apply(settings, cmd):
                break
    stop.set()


def main():
    settings = load_settings(sys.argv[1:])
    eng = engine.Engine(settings)
    log("controller started, source %s, engine %s" % (settings["monitor"], engine.__file__))
    stop = threading.Event()
    threading.Thread(target=read_commands, args=(settings, stop), daemon=True).start()
    while not stop.is_set():
        with lock:
            eng.tick()
            packet = state(settings, eng)
        emit({"state": packet})
        stop.wait(0.1)
    emit({"exited": 0})
    sys.exit(0)


if __name__ == "__main__":
    main()
