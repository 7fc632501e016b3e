"""Stand-in for the runtime's frame-generation engine (the real one drives a GPU).

Its frame tick holds the stock capture block that the manager's low-latency
patch replaces; _safe_grab() captures nothing here, and _perf records the
milliseconds of each stage, which the controller reports as perf_ms.
"""
import time

PERF_MS = {}


def _perf(stage, t0):
    PERF_MS[stage] = round((time.perf_counter() - t0) * 1000.0, 2)


def _safe_grab():
    return None


class State:
    def __init__(self, settings):
        self.settings = settings
        self.luma_live = False
        self.screen_w, self.screen_h = 1920, 1080
        self.full_frame = None
        self.work_ms = 0.0


class Engine:
    def __init__(self, settings):
        self.state = State(settings)
        self.frames = 0

    def tick(self):
        st = self.state
        try:
            upcoming = None
            if not st.luma_live:
                t0 = time.perf_counter()
                upcoming = _safe_grab()
                _perf('grab', t0)
            if upcoming is not None:
                if upcoming.shape[1] != st.screen_w or upcoming.shape[0] != st.screen_h:
                    t0 = time.perf_counter()
                    try:
                        cv2.resize(upcoming, (st.screen_w, st.screen_h), interpolation=_resample_mode(upcoming, st.screen_w, st.screen_h), dst=st.full_frame)
                    except cv2.error:
                        st.full_frame = np.empty((st.screen_h, st.screen_w, 4), dtype=np.uint8)
                        cv2.resize(upcoming, (st.screen_w, st.screen_h), interpolation=_resample_mode(upcoming, st.screen_w, st.screen_h), dst=st.full_frame)
                    _perf('resize_full', t0)
                    upcoming = st.full_frame
                else:
                    upcoming = np.ascontiguousarray(upcoming, dtype=np.uint8)
            # The worker stage: the modelled network load.
            t0 = time.perf_counter()
            time.sleep(st.work_ms / 1000.0)
            _perf('recv', t0)
            t0 = time.perf_counter()
            _perf('show', t0)
        finally:
            self.frames += 1
