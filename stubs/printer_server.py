#!/usr/bin/env python3
"""Stand-in for networked 3D printers: one HTTP server on loopback that answers the routes
ModelLibrary's OctoPrint, Moonraker, PrusaLink, Prusa Connect and Snapmaker (Luban HTTP)
connectors call. It keeps uploaded files in a folder, lists and deletes them, runs one print job
at a time (start, pause, resume, cancel; progress follows the wall clock), keeps a history, checks
X-Api-Key when --api-key is given, and pairs Snapmaker clients with a token after --pair-delay
seconds. Started by the tests:
    python3 stubs/printer_server.py --storage DIR [--api-key KEY] [--pair-delay S] [--print-seconds S]
It prints "port N" on its first line (the port is chosen at start) and serves until killed.
"""
import argparse, email.parser, email.policy, json, os, re, shutil, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

args = None
lock = threading.Lock()
job = None          # the current or last job: dict(id, file, start, paused_at, paused_total, state, end)
history = []        # every started job, newest last
tokens = set()      # Snapmaker tokens handed out
pairing_since = None
prepared = None     # Snapmaker file waiting for start_print


def storage_path(relative):
    path = os.path.realpath(os.path.join(args.storage, relative.strip("/")))
    root = os.path.realpath(args.storage)
    if path != root and not path.startswith(root + os.sep):
        raise PermissionError(relative)
    return path


def targets(path):
    """First nozzle (M104/M109) and bed (M140/M190) targets in the G-code, 0 when absent."""
    nozzle = bed = 0.0
    try:
        with open(path, errors="replace") as handle:
            for line in handle:
                match = re.match(r"M(104|109|140|190)\b.*?\bS(-?\d+(?:\.\d+)?)", line.strip(), re.I)
                if match and match.group(1) in ("104", "109") and not nozzle:
                    nozzle = float(match.group(2))
                elif match and match.group(1) in ("140", "190") and not bed:
                    bed = float(match.group(2))
    except OSError:
        pass
    return nozzle, bed


def refresh():
    """Moves a running job to complete once its print time has passed."""
    if job and job["state"] == "printing" and active_seconds() >= args.print_seconds:
        job["state"], job["end"] = "complete", job["start"] + args.print_seconds + job["paused_total"]


def active_seconds():
    now = job["paused_at"] or job["end"] or time.time()
    return max(0.0, now - job["start"] - job["paused_total"])


def busy():
    refresh()
    return job is not None and job["state"] in ("printing", "paused")


def start_job(name):
    global job
    if busy():
        raise RuntimeError("the printer is busy")
    if not os.path.isfile(storage_path(name)):
        raise FileNotFoundError(name)
    nozzle, bed = targets(storage_path(name))
    job = dict(id=len(history) + 1, file=name, start=time.time(), paused_at=None, paused_total=0.0,
               state="printing", end=None, nozzle=nozzle, bed=bed)
    history.append(job)


def control(action):
    """pause, resume or cancel the current job; False when there is nothing to act on."""
    if not busy():
        return False
    if action == "pause" and job["state"] == "printing":
        job["state"], job["paused_at"] = "paused", time.time()
    elif action == "resume" and job["state"] == "paused":
        job["paused_total"] += time.time() - job["paused_at"]
        job["state"], job["paused_at"] = "printing", None
    elif action == "cancel":
        if job["paused_at"]:
            job["paused_total"] += time.time() - job["paused_at"]
            job["paused_at"] = None
        job["state"], job["end"] = "cancelled", time.time()
    else:
        return False
    return True


def status():
    refresh()
    active = job is not None and job["state"] in ("printing", "paused")
    elapsed = active_seconds() if job else 0.0
    progress = min(1.0, elapsed / args.print_seconds) if job else 0.0
    return dict(active=active, state=job["state"] if job else "standby", file=job["file"] if job else None,
                progress=progress, elapsed=elapsed, left=max(0.0, args.print_seconds - elapsed),
                nozzle=job["nozzle"] if active else 0.0, bed=job["bed"] if active else 0.0)


def walk(relative=""):
    """(relative path, is folder, size, modified) for everything under the storage folder."""
    entries = []
    for name in sorted(os.listdir(storage_path(relative))):
        path = os.path.join(relative, name) if relative else name
        full = storage_path(path)
        entries.append((path, os.path.isdir(full), os.path.getsize(full), os.path.getmtime(full)))
    return entries


def octoprint_tree(relative=""):
    items = []
    for path, folder, size, modified in walk(relative):
        item = dict(name=os.path.basename(path), path=path, type="folder" if folder else "machinecode",
                    date=int(modified))
        if folder:
            item["children"] = octoprint_tree(path)
        else:
            item["size"] = size
        items.append(item)
    return items


def moonraker_files(relative=""):
    files = []
    for path, folder, size, modified in walk(relative):
        if folder:
            files.extend(moonraker_files(path))
        else:
            files.append(dict(path=path, modified=modified, size=size, permissions="rw"))
    return files


class Handler(BaseHTTPRequestHandler):
    server_version = "PrinterStandIn/1.0"

    def log_message(self, *_):
        pass

    def reply(self, code, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def form(self):
        """Fields of a multipart or url-encoded body: name -> (text or bytes, filename)."""
        kind, data = self.headers.get("Content-Type", ""), self.body()
        if kind.startswith("multipart/form-data"):
            message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
                b"Content-Type: " + kind.encode() + b"\r\n\r\n" + data)
            fields = {}
            for part in message.iter_parts():
                payload, filename = part.get_payload(decode=True), part.get_filename()
                fields[part.get_param("name", header="content-disposition")] = (
                    payload if filename else payload.decode(), filename)
            return fields
        return {key: (values[0], None) for key, values in parse_qs(data.decode()).items()}

    def save_upload(self, fields):
        content, filename = fields.get("file", (None, None))
        if not filename:
            self.reply(400, dict(error="no file"))
            return None
        name = os.path.basename(filename)
        with open(storage_path(name), "wb") as handle:
            handle.write(content)
        return name

    def authorized(self):
        if args.api_key and self.headers.get("X-Api-Key") != args.api_key:
            self.reply(401, dict(error="Invalid API key"))
            return False
        return True

    def route(self, method):
        url = urlsplit(self.path)
        path, query = unquote(url.path), parse_qs(url.query, keep_blank_values=True)
        try:
            with lock:
                if path.startswith("/api/v1/") and path.split("/")[3] in ("connect", "upload", "prepare_print", "start_print"):
                    return self.snapmaker(method, path)
                if not self.authorized():
                    return
                if path == "/api/version" and method == "GET":
                    return self.reply(200, dict(api="0.1", server="stand-in", text="printer stand-in"))
                if path.startswith("/api/v1/"):
                    return self.prusalink(method, path)
                if path.startswith("/api/"):
                    return self.octoprint(method, path)
                return self.moonraker(method, path, query)
        except FileNotFoundError:
            return self.reply(404, dict(error="not found"))
        except PermissionError:
            return self.reply(403, dict(error="outside storage"))
        except RuntimeError as error:
            return self.reply(409, dict(error=str(error)))

    def do_GET(self): self.route("GET")
    def do_POST(self): self.route("POST")
    def do_PUT(self): self.route("PUT")
    def do_DELETE(self): self.route("DELETE")

    # OctoPrint, and Prusa Connect's upload (fields "path" and "to_print")
    def octoprint(self, method, path):
        names = dict(printing="Printing", paused="Paused")
        if path == "/api/files/local" and method == "POST":
            fields = self.form()
            name = self.save_upload(fields)
            if name is None:
                return
            start = fields.get("print", ("false",))[0] == "true" or fields.get("to_print", ("",))[0] == "True"
            if start:
                start_job(name)
            return self.reply(201, dict(done=True, files=dict(local=dict(name=name, origin="local"))))
        if path == "/api/files/local" and method == "GET":
            return self.reply(200, dict(files=octoprint_tree()))
        if path.startswith("/api/files/local/") and method == "DELETE":
            target = storage_path(path[len("/api/files/local/"):])
            if not os.path.exists(target):
                raise FileNotFoundError(path)
            shutil.rmtree(target) if os.path.isdir(target) else os.remove(target)
            return self.reply(204)
        if path == "/api/job" and method == "GET":
            s = status()
            return self.reply(200, dict(
                state=names.get(s["state"], "Operational") if s["active"] else "Operational",
                job=dict(file=dict(name=s["file"])),
                progress=dict(completion=s["progress"] * 100 if s["active"] else None,
                              printTime=int(s["elapsed"]) if s["active"] else None,
                              printTimeLeft=int(s["left"]) if s["active"] else None)))
        if path == "/api/printer" and method == "GET":
            s = status()
            return self.reply(200, dict(temperature=dict(tool0=dict(actual=s["nozzle"] or 22.0, target=s["nozzle"]),
                                                         bed=dict(actual=s["bed"] or 22.0, target=s["bed"]))))
        if path == "/api/job" and method == "POST":
            fields = self.form()
            command = fields.get("command", ("",))[0]
            action = fields.get("action", ("",))[0] if command == "pause" else command
            return self.reply(204) if control(action) else self.reply(409, dict(error="no job to " + action))
        return self.reply(404, dict(error="unknown route"))

    # Moonraker
    def moonraker(self, method, path, query):
        if path == "/server/info" and method == "GET":
            return self.reply(200, dict(result=dict(klippy_state="ready", klippy_connected=True)))
        if path == "/server/files/upload" and method == "POST":
            fields = self.form()
            name = self.save_upload(fields)
            if name is None:
                return
            started = fields.get("print", ("false",))[0] == "true"
            if started:
                start_job(name)
            return self.reply(201, dict(result=dict(item=dict(path=name, root="gcodes"), print_started=started,
                                                    action="create_file")))
        if path == "/printer/objects/query" and method == "GET":
            s = status()
            state = s["state"] if s["state"] in ("printing", "paused", "complete", "cancelled") else "standby"
            objects = dict(print_stats=dict(state=state, filename=s["file"] or "", print_duration=s["elapsed"]),
                           display_status=dict(progress=s["progress"]),
                           extruder=dict(temperature=s["nozzle"] or 22.0, target=s["nozzle"]),
                           heater_bed=dict(temperature=s["bed"] or 22.0, target=s["bed"]))
            return self.reply(200, dict(result=dict(eventtime=time.monotonic(),
                                                    status={key: objects[key] for key in query if key in objects})))
        if path.startswith("/printer/print/") and method == "POST":
            action = path.rsplit("/", 1)[1]
            return self.reply(200, dict(result="ok")) if control(action) else self.reply(400, dict(error="no job to " + action))
        if path == "/server/files/list" and method == "GET":
            return self.reply(200, dict(result=moonraker_files()))
        if path.startswith("/server/files/gcodes/") and method == "DELETE":
            relative = path[len("/server/files/gcodes/"):]
            if not os.path.isfile(storage_path(relative)):
                raise FileNotFoundError(relative)
            os.remove(storage_path(relative))
            return self.reply(200, dict(result=dict(item=dict(path=relative, root="gcodes"), action="delete_file")))
        if path == "/server/history/list" and method == "GET":
            refresh()
            limit = int(query.get("limit", ["50"])[0])
            jobs = [dict(job_id="%06X" % entry["id"], filename=entry["file"],
                         status=dict(printing="in_progress", paused="in_progress", complete="completed").get(entry["state"], entry["state"]),
                         start_time=entry["start"], end_time=entry["end"],
                         print_duration=(entry["end"] or time.time()) - entry["start"] - entry["paused_total"])
                    for entry in reversed(history)][:limit]
            return self.reply(200, dict(result=dict(count=len(history), jobs=jobs)))
        return self.reply(404, dict(error="unknown route"))

    # PrusaLink, storage "usb"
    def prusalink(self, method, path):
        names = dict(printing="PRINTING", paused="PAUSED")
        if path.startswith("/api/v1/files/usb"):
            relative = path[len("/api/v1/files/usb"):]
            if method == "PUT":
                target = storage_path(relative)
                if os.path.exists(target) and self.headers.get("Overwrite") != "?1":
                    return self.reply(409, dict(error="file exists"))
                with open(target, "wb") as handle:
                    handle.write(self.body())
                if self.headers.get("Print-After-Upload") == "?1":
                    start_job(relative.strip("/"))
                return self.reply(201)
            if method == "GET":
                target = storage_path(relative)
                if not os.path.isdir(target):
                    raise FileNotFoundError(relative)
                children = [dict(name=os.path.basename(p), type="FOLDER" if folder else "PRINT_FILE",
                                 size=None if folder else size, m_timestamp=int(modified))
                            for p, folder, size, modified in walk(relative.strip("/"))]
                return self.reply(200, dict(name=os.path.basename(relative.rstrip("/")) or "usb", type="FOLDER", children=children))
            if method == "DELETE":
                target = storage_path(relative)
                if not os.path.exists(target):
                    raise FileNotFoundError(relative)
                shutil.rmtree(target) if os.path.isdir(target) else os.remove(target)
                return self.reply(204)
        s = status()
        if path == "/api/v1/status" and method == "GET":
            body = dict(printer=dict(state=names.get(s["state"], "IDLE") if s["active"] else "IDLE",
                                     temp_nozzle=s["nozzle"] or 22.0, target_nozzle=s["nozzle"],
                                     temp_bed=s["bed"] or 22.0, target_bed=s["bed"]))
            if s["active"]:
                body["job"] = dict(id=job["id"], progress=s["progress"] * 100,
                                   time_printing=int(s["elapsed"]), time_remaining=int(s["left"]))
            return self.reply(200, body)
        if path == "/api/v1/job" and method == "GET":
            if not s["active"]:
                return self.reply(204)
            return self.reply(200, dict(id=job["id"], state=names[s["state"]], progress=s["progress"] * 100,
                                        file=dict(name=job["file"], display_name=job["file"])))
        match = re.fullmatch(r"/api/v1/job/(\d+)(?:/(pause|resume))?", path)
        if match and (method, match.group(2)) in (("PUT", "pause"), ("PUT", "resume"), ("DELETE", None)):
            if not s["active"] or int(match.group(1)) != job["id"]:
                return self.reply(404, dict(error="no such job"))
            return self.reply(204) if control(match.group(2) or "cancel") else self.reply(409, dict(error="not possible now"))
        return self.reply(404, dict(error="unknown route"))

    # Snapmaker 2.0 (Luban HTTP API): pairing by token, upload, prepare and start
    def snapmaker(self, method, path):
        global pairing_since, prepared
        if method != "POST":
            return self.reply(404, dict(msg="unknown route"))
        fields = self.form()
        token = fields.get("token", ("",))[0]
        if path == "/api/v1/connect":
            if token:
                return self.reply(200, dict(token=token)) if token in tokens else self.reply(401, dict(msg="Invalid token"))
            # A new request waits for approval on the touchscreen; here approval comes after --pair-delay.
            if pairing_since is None:
                pairing_since = time.time()
            if time.time() - pairing_since < args.pair_delay:
                return self.reply(204)
            pairing_since, token = None, uuid.uuid4().hex
            tokens.add(token)
            return self.reply(200, dict(token=token))
        if token not in tokens:
            return self.reply(401, dict(msg="Invalid token"))
        if path in ("/api/v1/upload", "/api/v1/prepare_print"):
            name = self.save_upload(fields)
            if name is None:
                return
            if path == "/api/v1/prepare_print":
                prepared = name
            return self.reply(200, dict(msg="ok"))
        if path == "/api/v1/start_print":
            if prepared is None:
                return self.reply(400, dict(msg="no file prepared"))
            start_job(prepared)
            prepared = None
            return self.reply(200, dict(msg="ok"))
        return self.reply(404, dict(msg="unknown route"))


def main():
    global args
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--storage", required=True)
    parser.add_argument("--api-key", default="")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--pair-delay", type=float, default=2.0)
    parser.add_argument("--print-seconds", type=float, default=600.0)
    args = parser.parse_args()
    os.makedirs(args.storage, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("port", server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
