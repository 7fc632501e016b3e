"""LiveFlow headroom governor core.

Reads the governor settings the manager writes (LIVEFLOW_GOVERNOR_FILE, see
LiveFlowService.UpdateGovernor) and computes, for each runtime state, the
figures the manager's status line shows under "mfg_governor".
"""
import json
import os

DEFAULTS = {"enabled": False, "display_hz": 60, "reserve": 0.25, "multiplier": 2,
            "base_scale": 1.0, "gpu_target": 0.88, "adaptive_net": False}


class Governor:
    def __init__(self):
        self.path = os.environ.get("LIVEFLOW_GOVERNOR_FILE", "")
        self._stamp = None
        self.settings = dict(DEFAULTS)

    def _reload(self):
        # The file is replaced by a move, so inode, time and size tell a new version apart.
        try:
            st = os.stat(self.path)
        except OSError:
            self._stamp, self.settings = None, dict(DEFAULTS)
            return
        stamp = (st.st_ino, st.st_mtime_ns, st.st_size)
        if stamp == self._stamp:
            return
        self._stamp = stamp
        try:
            with open(self.path, encoding="utf-8") as f:
                loaded = json.load(f)
            self.settings = {**DEFAULTS, **loaded} if isinstance(loaded, dict) else dict(DEFAULTS)
        except (OSError, ValueError):
            self.settings = dict(DEFAULTS)

    def report(self, state):
        self._reload()
        s = self.settings
        reserve = float(s["reserve"])
        gpu_target = float(s["gpu_target"])
        target = float(s["display_hz"]) / max(1.0, float(s["multiplier"]))
        frame_ms = 1000.0 / target if target > 0 else 0.0
        out = {
            "enabled": bool(s["enabled"]),
            "reserve": reserve,
            "gpu_target": gpu_target,
            "target_input_fps": target,
            "worker_budget_ms": frame_ms * (1.0 - reserve),
            "sleep_ms": frame_ms * reserve,
            "adaptive_scale": float(s["base_scale"]),
        }
        live = _number(state.get("live_fps"))
        if live > 1:
            out["effective_multiplier"] = _number(state.get("display_fps")) / live
        latency = state.get("latency_ms")
        avg = _number(latency.get("avg")) if isinstance(latency, dict) else 0.0
        out["latency_pressure"] = max(0.0, avg - 45.0) / 45.0
        if "gpu_util" in state:
            util = _number(state.get("gpu_util")) / 100.0
            out["gpu_util"] = util * 100.0
            out["gpu_pressure"] = util / gpu_target
            out["gpu_over_target"] = max(0.0, util - gpu_target)
        return out


def _number(value):
    return float(value) if isinstance(value, (int, float)) and not isinstance(value, bool) else 0.0


_default = None


def report(state):
    """The governor report for one state, from the file named by LIVEFLOW_GOVERNOR_FILE."""
    global _default
    if _default is None:
        _default = Governor()
    return _default.report(state)
