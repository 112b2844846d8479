"""
The voice engine that TtsServerClient starts: listens on loopback on a free port, writes rpc.json
(port, token, pid, build) to --rpc-info, and answers one request per authenticated connection.
Each frame is a 4-byte little-endian length and a UTF-8 JSON body. The first frame of a
connection must be {"token": ...} and gets {"ok": true}; the next gets {"result": {...}}. After
RALDAVIO_TTS_IDLE_SECONDS with no request it removes rpc.json and exits. Speech comes from
espeak-ng, which writes a WAV file per job under --data-dir/jobs.
"""
import argparse
import base64
import functools
import json
import os
import secrets
import socket
import struct
import subprocess
import threading
import time
import uuid
import wave

QUALITIES = ("low", "medium", "high")
DEFAULT_QUALITY = "medium"

jobs = {}
jobs_lock = threading.Lock()
last_activity = time.monotonic()


def read_exact(conn, count):
    data = b""
    while len(data) < count:
        chunk = conn.recv(count - len(data))
        if not chunk:
            raise ConnectionError("closed")
        data += chunk
    return data


def read_frame(conn):
    (length,) = struct.unpack("<i", read_exact(conn, 4))
    if length < 0 or length > 64 * 1024 * 1024:
        raise ValueError("bad frame")
    return json.loads(read_exact(conn, length).decode("utf-8"))


def write_frame(conn, value):
    body = json.dumps(value).encode("utf-8")
    conn.sendall(struct.pack("<i", len(body)) + body)


def espeak(*args):
    return subprocess.run(["espeak-ng", *args], capture_output=True, text=True, timeout=30)


def quality_path(data_dir):
    return os.path.join(data_dir, "quality.json")


def current_quality(data_dir):
    try:
        with open(quality_path(data_dir), encoding="utf-8") as handle:
            return json.load(handle)["quality"]
    except (OSError, ValueError, KeyError):
        return DEFAULT_QUALITY


@functools.lru_cache(maxsize=None)
def list_voices():
    voices = {}
    for line in espeak("--voices").stdout.splitlines()[1:]:
        parts = line.split()
        if len(parts) >= 5:
            voices.setdefault(parts[1], {"id": parts[1], "name": parts[3].replace("_", " "), "gender": parts[2].split("/")[-1]})
    return tuple(voices.values())


def run_job(job, text, voice, max_seconds):
    process = subprocess.Popen(["espeak-ng", "-v", voice, "-w", job["path"], "--", text],
                               stdout=subprocess.DEVNULL, stderr=subprocess.PIPE)
    job["process"] = process
    _, error = process.communicate()
    if job["state"] == "cancelled":
        return
    if process.returncode != 0:
        job.update(state="failed", error=error.decode("utf-8", "replace").strip())
        return
    if max_seconds is not None and max_seconds > 0:
        with wave.open(job["path"], "rb") as source:
            params = source.getparams()
            frames = source.readframes(int(max_seconds * params.framerate))
        with wave.open(job["path"], "wb") as target:
            target.setparams(params)
            target.writeframes(frames)
    job["state"] = "done"


def speak(request, data_dir):
    text = request.get("text")
    if not isinstance(text, str) or not text.strip():
        return {"ok": False, "error": "missing_text", "message": "Nada para falar."}
    fmt = request.get("format", "wav")
    if fmt != "wav":
        return {"ok": False, "error": "unsupported_format", "message": "Formato de audio nao suportado: " + fmt}
    voice = request.get("voiceId", "pt-br")
    if voice not in {item["id"] for item in list_voices()}:
        return {"ok": False, "error": "unknown_voice", "message": "Voz desconhecida: " + voice}
    job_id = uuid.uuid4().hex
    folder = os.path.join(data_dir, "jobs")
    os.makedirs(folder, exist_ok=True)
    job = {"state": "running", "path": os.path.join(folder, job_id + ".wav"), "voiceId": voice,
           "requestId": request.get("requestId"), "quality": current_quality(data_dir)}
    with jobs_lock:
        jobs[job_id] = job
    threading.Thread(target=run_job, args=(job, text, voice, request.get("maxSeconds")), daemon=True).start()
    return {"ok": True, "jobId": job_id, "requestId": job["requestId"], "state": "running"}


def job_result(request):
    job = jobs.get(request.get("jobId"))
    if job is None:
        return {"ok": False, "error": "job_not_found", "message": "Trabalho de voz desconhecido."}
    reply = {"ok": job["state"] != "failed", "jobId": request["jobId"], "state": job["state"],
             "requestId": job["requestId"], "voiceId": job["voiceId"], "quality": job["quality"]}
    if job["state"] == "failed":
        reply.update(error="tts_engine_failed", message=job["error"])
    if job["state"] == "done":
        with wave.open(job["path"], "rb") as source:
            reply["seconds"] = source.getnframes() / source.getframerate()
        with open(job["path"], "rb") as handle:
            reply.update(format="wav", mime="audio/wav", audio=base64.b64encode(handle.read()).decode("ascii"))
    return reply


def cancel(request):
    job = jobs.get(request.get("jobId"))
    if job is None:
        return {"ok": False, "error": "job_not_found", "message": "Trabalho de voz desconhecido."}
    if job["state"] == "running":
        job["state"] = "cancelled"
        if job.get("process") is not None:
            job["process"].kill()
    return {"ok": True, "jobId": request["jobId"], "state": job["state"]}


def set_quality(request, data_dir, remove):
    quality = request.get("quality")
    if quality not in QUALITIES:
        return {"ok": False, "error": "unknown_quality", "message": "Qualidade desconhecida."}
    if remove:
        if current_quality(data_dir) == quality and os.path.exists(quality_path(data_dir)):
            os.remove(quality_path(data_dir))
    else:
        with open(quality_path(data_dir), "w", encoding="utf-8") as handle:
            json.dump({"quality": quality}, handle)
    return {"ok": True, "quality": current_quality(data_dir)}


def handle(request, data_dir):
    action = request.get("action")
    if action == "tts_status":
        version = espeak("--version").stdout.strip()
        return {"ok": True, "state": "ready", "engine": "espeak-ng", "version": version,
                "quality": current_quality(data_dir), "qualities": list(QUALITIES)}
    if action == "tts_list_voices":
        return {"ok": True, "voices": list(list_voices())}
    if action == "tts_speak":
        return speak(request, data_dir)
    if action == "tts_result":
        return job_result(request)
    if action == "tts_cancel":
        return cancel(request)
    if action in ("tts_set_quality", "tts_remove_quality"):
        return set_quality(request, data_dir, action == "tts_remove_quality")
    return {"ok": False, "error": "unknown_action"}


def serve(conn, token, data_dir):
    global last_activity
    with conn:
        try:
            hello = read_frame(conn)
            if not secrets.compare_digest(str(hello.get("token", "")), token):
                write_frame(conn, {"ok": False})
                return
            write_frame(conn, {"ok": True})
            request = read_frame(conn)
            last_activity = time.monotonic()
            try:
                result = handle(request, data_dir)
            except Exception as error:
                result = {"ok": False, "error": "tts_engine_failed", "message": str(error)}
            write_frame(conn, {"result": result})
            last_activity = time.monotonic()
        except (ConnectionError, ValueError, OSError):
            pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--rpc-info", required=True)
    parser.add_argument("--rpc-build", required=True)
    parser.add_argument("--data-dir", required=True)
    args = parser.parse_args()
    idle = int(os.environ.get("RALDAVIO_TTS_IDLE_SECONDS", "120"))
    os.makedirs(args.data_dir, exist_ok=True)

    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.bind(("127.0.0.1", 0))
    listener.listen()
    listener.settimeout(1.0)
    token = secrets.token_hex(16)
    info = {"port": listener.getsockname()[1], "token": token, "pid": os.getpid(), "build": args.rpc_build}
    temporary = args.rpc_info + ".tmp"
    with open(temporary, "w", encoding="utf-8") as handle:
        json.dump(info, handle)
    os.replace(temporary, args.rpc_info)

    try:
        while time.monotonic() - last_activity < idle:
            try:
                conn, _ = listener.accept()
            except socket.timeout:
                continue
            conn.settimeout(None)
            threading.Thread(target=serve, args=(conn, token, args.data_dir), daemon=True).start()
    finally:
        listener.close()
        try:
            with open(args.rpc_info, encoding="utf-8") as handle:
                if json.load(handle).get("pid") == os.getpid():
                    os.remove(args.rpc_info)
        except (OSError, ValueError):
            pass


if __name__ == "__main__":
    main()
