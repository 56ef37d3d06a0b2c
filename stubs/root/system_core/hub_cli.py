"""hub_cli.py - small working replacement of the program's console command (hub_cli.cmd) for this
machine: answers the commands the window calls, doing the real work on real folders and
repositories. JSON on stdout; exit 0 done, 1 a real "no", 2 bad usage. Python 3 stdlib only.
The program folder is this file's parent folder's parent (or BRITEREL_ROOT)."""
import datetime
import fnmatch
import hashlib
import json
import os
import re
import shutil
import subprocess
import sys
import tempfile
from pathlib import Path

ROOT = Path(os.environ.get("BRITEREL_ROOT") or Path(__file__).resolve().parent.parent).resolve()
CONFIG = ROOT / "config"
LOGS = ROOT / "logs"
PROFILES = CONFIG / "projection_profiles.json"
LAYOUT = CONFIG / "storage_layout.local.json"
SHIPPED_ROOT = ROOT / "projects"
LAYER_KEYS = {"source": "source_path", "mirror": "projection_path", "docs": "docs_path"}
HEAVY_MB = 25
SECRET_NAMES = [".env", ".env.*", "*.pem", "*.key", "*.p12", "*.pfx", "id_rsa", "id_dsa", "id_ecdsa",
                "id_ed25519", "*.keystore", "credentials.json", ".netrc", ".git-credentials"]
TOKENS = [("private-key", re.compile(r"-----BEGIN [A-Z ]*PRIVATE KEY-----")),
          ("github-token", re.compile(r"\b(ghp|gho|ghu|ghs|ghr)_[A-Za-z0-9]{30,}|github_pat_[A-Za-z0-9_]{30,}")),
          ("gitlab-token", re.compile(r"\bglpat-[A-Za-z0-9_-]{20,}")),
          ("aws-key", re.compile(r"\bAKIA[0-9A-Z]{16}\b")),
          ("slack-token", re.compile(r"\bxox[abprs]-[A-Za-z0-9-]{10,}")),
          ("api-key", re.compile(r"\bsk-[A-Za-z0-9_-]{32,}")),
          ("password", re.compile(r"(?i)\b(password|passwd|secret|api[_-]?key|token)\s*[:=]\s*['\"][^'\"\s]{8,}['\"]"))]

try:
    import blake3 as _blake3  # нет на этой машине: тогда SHA-256
except ImportError:
    _blake3 = None
ENGINE = "blake3" if _blake3 else "sha256"


class No(Exception):
    """Настоящий отказ: ответ с error и код 1."""


class Usage(Exception):
    """Неверный вызов: код 2."""


# ---------------------------------------------------------------- общее

def answer(obj, code=0):
    sys.stdout.write(json.dumps(obj, ensure_ascii=False, indent=1) + "\n")
    sys.exit(code)


def read_json(path, default):
    try:
        return json.loads(Path(path).read_text(encoding="utf-8"))
    except FileNotFoundError:
        return default


def write_json(path, data):
    path = Path(path)
    path.parent.mkdir(parents=True, exist_ok=True)
    # через временный файл: окно и тесты не застают реестр полузаписанным
    part = path.with_name(path.name + ".part")
    part.write_text(json.dumps(data, ensure_ascii=False, indent=2) + "\n", encoding="utf-8")
    os.replace(part, path)


def stamp():
    return datetime.datetime.now().strftime("%Y%m%d-%H%M%S")


def report(pid, kind, data):
    """Отчёт в logs/<id>/ (пакет - в logs/); возвращает его путь."""
    path = (LOGS / pid if pid else LOGS) / f"{kind}-{stamp()}.json"
    write_json(path, data)
    return str(path)


def git(folder, *args, stdin=None):
    r = subprocess.run(["git", *args], cwd=folder, input=stdin, capture_output=True, text=True,
                       encoding="utf-8", errors="replace", env=dict(os.environ, GIT_TERMINAL_PROMPT="0"))
    return r.returncode, r.stdout, r.stderr.strip()


def file_hash(path):
    h = _blake3.blake3() if _blake3 else hashlib.sha256()
    with open(path, "rb") as f:
        for chunk in iter(lambda: f.read(1 << 20), b""):
            h.update(chunk)
    return h.hexdigest()


def repo_kind(folder):
    """own - своя .git; parent - папка внутри чужого репозитория; none - без git."""
    if not folder or not Path(folder).is_dir():
        return "none", ""
    p = Path(folder).resolve()
    if (p / ".git").exists():
        return "own", ""
    for up in p.parents:
        if (up / ".git").exists():
            return "parent", str(up)
    return "none", ""


# ---------------------------------------------------------------- реестр

def projects_root():
    chosen = read_json(LAYOUT, {}).get("full_projects_root", "")
    return Path(chosen).resolve() if chosen else SHIPPED_ROOT


def registry_file():
    return projects_root() / "hub_projects.json"


def load_registry():
    try:
        reg = read_json(registry_file(), {})
        if not isinstance(reg, dict):
            raise ValueError("не объект")
        reg.setdefault("projects", [])
        reg.setdefault("active_project_id", "")
        return reg, ""
    except (ValueError, OSError) as e:
        return {"projects": [], "active_project_id": ""}, f"реестр не прочитан ({registry_file()}): {e}"


def save_registry(reg):
    write_json(registry_file(), reg)


def absolute(path):
    """Путь записи: относительный - от корня проектов."""
    if not path:
        return ""
    p = Path(path)
    return str(p if p.is_absolute() else (projects_root() / p).resolve())


def stored(path):
    """Путь для записи: внутри корня проектов - относительный."""
    if not path:
        return ""
    p = Path(path).resolve()
    try:
        return p.relative_to(projects_root()).as_posix() or "."
    except ValueError:
        return str(p)


def record(reg, pid):
    for r in reg["projects"]:
        if r.get("id") == pid:
            return r
    return None


def project(pid):
    reg, err = load_registry()
    r = record(reg, pid)
    if r is None:
        raise No(err or f"проекта {pid} нет в реестре")
    return dict(r) | {k: absolute(r.get(k, "")) for k in LAYER_KEYS.values()}


def layer_folder(p, layer):
    if layer not in LAYER_KEYS:
        raise Usage(f"слой: source, mirror или docs, а не {layer}")
    folder = p.get(LAYER_KEYS[layer], "")
    if not folder:
        raise No(f"у проекта {p['id']} слой {layer} не задан")
    return folder


def shown(r):
    out = {"id": r.get("id", ""), "title": r.get("title", r.get("id", "")),
           "profile": r.get("profile", ""), "default_branch": r.get("default_branch", "main"), "layers": {}}
    for layer, key in LAYER_KEYS.items():
        path = absolute(r.get(key, ""))
        out[key] = path
        kind, parent = repo_kind(path)
        out["layers"][layer] = {"exists": bool(path) and Path(path).is_dir(), "repo": kind, "parent": parent}
    return out


def slug(text):
    return re.sub(r"[^a-z0-9._-]+", "-", text.lower()).strip("-._") or "project"


def current_branch(folder):
    code, out, _ = git(folder, "symbolic-ref", "--short", "-q", "HEAD")
    return out.strip() if code == 0 and out.strip() else "main"


def cmd_projects(args, opts):
    if not args:
        raise Usage("projects list|active|set|remove|clean|scan")
    sub, rest = args[0], args[1:]
    reg, err = load_registry()
    if sub == "list":
        return {"ok": True, "config": str(registry_file()), "active_project_id": reg["active_project_id"],
                "projects": [shown(r) for r in reg["projects"]], "load_error": err}
    if err:
        raise No(err)
    if sub in ("active", "set", "remove") and not rest:
        raise Usage(f"projects {sub} ID")
    if sub == "active":
        if record(reg, rest[0]) is None:
            raise No(f"проекта {rest[0]} нет в реестре")
        reg["active_project_id"] = rest[0]
        save_registry(reg)
        return {"ok": True, "active_project_id": rest[0]}
    if sub == "set":
        r = record(reg, rest[0])
        if r is None:
            r = {"id": rest[0], "title": rest[0], "profile": default_profile_id()}
            reg["projects"].append(r)
        for opt, key in (("source", "source_path"), ("mirror", "projection_path"), ("docs", "docs_path")):
            if opt in opts:
                r[key] = stored(opts[opt])
        if "branch" in opts:
            r["default_branch"] = opts["branch"] or "main"
        save_registry(reg)
        return {"ok": True, "project": shown(r)}
    if sub == "remove":
        r = record(reg, rest[0])
        if r is None:
            raise No(f"проекта {rest[0]} нет в реестре")
        reg["projects"].remove(r)
        if reg["active_project_id"] == rest[0]:
            reg["active_project_id"] = ""
        save_registry(reg)
        return {"ok": True, "removed": rest[0]}
    if sub == "clean":
        removed, seen, kept = [], {}, []
        for r in reg["projects"]:
            src = absolute(r.get("source_path", ""))
            why = "нет папки ИСХОДНИКА" if not src or not Path(src).is_dir() else \
                f"дубль {seen[src]}" if src in seen else ""
            if why:
                removed.append({"id": r.get("id", ""), "title": r.get("title", ""), "reason": why})
            else:
                seen[src] = r.get("id", "")
                kept.append(r)
        dry = "dry-run" in opts
        if not dry and removed:
            reg["projects"] = kept
            if record(reg, reg["active_project_id"]) is None:
                reg["active_project_id"] = ""
            save_registry(reg)
        return {"ok": True, "dry_run": dry, "removed": removed, "kept": len(kept)}
    if sub == "scan":
        if not rest:
            raise Usage("projects scan FOLDER [--import] [--depth N]")
        return scan(reg, Path(rest[0]).resolve(), int(opts.get("depth", "2")), "import" in opts)
    raise Usage(f"projects: нет подкоманды {sub}")


MARKERS = [".git", "package.json", "pyproject.toml", "Cargo.toml", "go.mod", "*.sln", "*.slnx", "*.csproj"]


def is_project(folder):
    try:
        names = os.listdir(folder)
    except OSError:
        return False
    return any(fnmatch.filter(names, m) for m in MARKERS)


def scan(reg, folder, depth, do_import):
    if not folder.is_dir():
        raise No(f"нет папки {folder}")
    found = []

    def walk(d, level):
        for sub in sorted(x for x in d.iterdir() if x.is_dir() and not x.name.startswith(".")):
            if is_project(sub):
                found.append(sub)
            elif level < depth:
                walk(sub, level + 1)

    if depth == 0 or is_project(folder):
        found.append(folder)
    else:
        walk(folder, 1)
    known = {absolute(r.get("source_path", "")) for r in reg["projects"]}
    ids = {r.get("id") for r in reg["projects"]}
    imported, skipped = [], 0
    for f in found:
        if str(f) in known:
            skipped += 1
            continue
        pid, n = slug(f.name), 2
        while pid in ids:
            pid, n = f"{slug(f.name)}-{n}", n + 1
        ids.add(pid)
        imported.append({"id": pid, "title": f.name, "source_path": stored(f), "projection_path": "",
                         "docs_path": "", "profile": default_profile_id(), "default_branch": current_branch(f)})
    if do_import and imported:
        reg["projects"].extend(imported)
        reg["active_project_id"] = reg["active_project_id"] or imported[0]["id"]
        save_registry(reg)
    return {"ok": True, "folder": str(folder), "candidates_list": [str(f) for f in found],
            "imported_ids": [r["id"] for r in imported] if do_import else [],
            "summary": {"candidates": len(found), "imported": len(imported) if do_import else 0, "skipped": skipped}}


# ---------------------------------------------------------------- профиль и зеркало

def load_profiles():
    return read_json(PROFILES, {"default_profile": "plain", "profiles": []})


def default_profile_id():
    return load_profiles().get("default_profile", "plain")


def profile_of(p):
    data = load_profiles()
    want = p.get("profile") or data.get("default_profile", "plain")
    for prof in data.get("profiles", []):
        if prof.get("id") == want:
            return prof
    raise No(f"профиля {want} нет в {PROFILES}")


def glob_hit(rel, pattern):
    name = rel.rsplit("/", 1)[-1]
    return fnmatch.fnmatchcase(rel, pattern) or ("/" not in pattern and fnmatch.fnmatchcase(name, pattern)) or \
        (pattern.startswith("**/") and glob_hit(rel, pattern[3:]))


def verdict(rel, prof, full=None):
    """Почему путь не проходит профиль; пусто - проходит."""
    parts = rel.strip("/").split("/")
    for d in parts[:-1] if full is None or not Path(full).is_dir() else parts:
        if d == ".git" or d in prof.get("hide_dirs", []):
            return f"скрытая папка {d}/"
        if d in prof.get("forbidden_dirs", []):
            return f"запрещённая папка {d}/"
    if full is not None and Path(full).is_dir():
        return ""
    if not any(glob_hit(rel, g) for g in prof.get("include_globs", ["**"])):
        return "вне include"
    for g in prof.get("exclude_globs", []):
        if glob_hit(rel, g):
            return f"exclude {g}"
    limit = prof.get("max_file_mb", HEAVY_MB) * 1024 * 1024
    if full is not None and os.path.getsize(full) > limit:
        return f"больше {prof.get('max_file_mb', HEAVY_MB)} МБ"
    return ""


def ignored_set(folder):
    """Что прячет .gitignore папки: пути файлов и папок (папки - с / на конце)."""
    kind, _ = repo_kind(folder)
    cmd = ["ls-files", "-z", "--others", "--ignored", "--exclude-standard", "--directory"]
    if kind != "none":
        code, out, _ = git(folder, *cmd)
    else:
        with tempfile.TemporaryDirectory() as tmp:
            git(tmp, "init", "-q")
            code, out, _ = git(folder, "--git-dir", os.path.join(tmp, ".git"), "--work-tree", folder, *cmd)
    return set(out.split("\0")) - {""} if code == 0 else set()


def walk_source(folder, prof):
    files, scan = {}, {"files": 0, "skipped_by_include": 0, "skipped_by_exclude": 0, "skipped_by_size": 0,
                       "skipped_by_gitignore": 0, "skipped_dirs": 0}
    hidden = ignored_set(folder)
    for dirpath, dirs, names in os.walk(folder):
        base = os.path.relpath(dirpath, folder).replace(os.sep, "/")
        base = "" if base == "." else base + "/"
        for d in list(dirs):
            rel = base + d
            if rel + "/" in hidden:
                scan["skipped_by_gitignore"] += 1
                dirs.remove(d)
            elif verdict(rel, prof, os.path.join(dirpath, d)):
                scan["skipped_dirs"] += d != ".git"
                dirs.remove(d)
        for n in names:
            rel, full = base + n, os.path.join(dirpath, n)
            if rel in hidden:
                scan["skipped_by_gitignore"] += 1
                continue
            why = verdict(rel, prof, full)
            key = "skipped_by_include" if why == "вне include" else "skipped_by_exclude" if why.startswith("exclude") \
                else "skipped_by_size" if why.startswith("больше") else ""
            if key:
                scan[key] += 1
            else:
                files[rel] = full
                scan["files"] += 1
    return files, scan


def walk_mirror(folder, prof):
    out = {}
    for dirpath, dirs, names in os.walk(folder):
        base = os.path.relpath(dirpath, folder).replace(os.sep, "/")
        base = "" if base == "." else base + "/"
        dirs[:] = [d for d in dirs if not verdict(base + d, prof, os.path.join(dirpath, d))]
        for n in names:
            out[base + n] = os.path.join(dirpath, n)
    return out


def walk_pair(p):
    """Профиль, папки ИСХОДНИКА и GIT-КОПИИ и их файлы по профилю."""
    prof = profile_of(p)
    src, dst = layer_folder(p, "source"), layer_folder(p, "mirror")
    if not Path(src).is_dir():
        raise No(f"нет папки ИСХОДНИКА: {src}")
    files, scan = walk_source(src, prof)
    return prof, src, dst, files, scan, walk_mirror(dst, prof) if Path(dst).is_dir() else {}


def mirror_plan(p):
    prof, src, dst, files, scan, there = walk_pair(p)
    items, summary = [], {"copy": 0, "touch": 0, "delete": 0, "same": 0, "errors": 0}
    for rel in sorted(files):
        if rel not in there:
            items.append({"action": "copy", "rel_path": rel, "reason": "нет в GIT-КОПИИ"})
        else:
            try:
                same = os.path.getsize(files[rel]) == os.path.getsize(there[rel]) and \
                    file_hash(files[rel]) == file_hash(there[rel])
            except OSError as e:
                items.append({"action": "error", "rel_path": rel, "reason": str(e)})
                summary["errors"] += 1
                continue
            items.append({"action": "same" if same else "touch", "rel_path": rel,
                          "reason": "" if same else f"{ENGINE} отличается"})
    if prof.get("mirror", False):
        items += [{"action": "delete", "rel_path": rel, "reason": "нет в ИСХОДНИКЕ"} for rel in sorted(there) if rel not in files]
    for it in items:
        if it["action"] in summary:
            summary[it["action"]] += 1
    summary["source_scan"] = scan
    return {"profile": prof.get("id", ""), "source": src, "mirror": dst, "engine": ENGINE,
            "summary": summary, "items": items}


def mirror_apply(p, plan, write):
    done = {"copied": 0, "updated": 0, "deleted": 0, "errors": plan["summary"]["errors"], "dry_run": not write}
    src, dst = plan["source"], plan["mirror"]
    for it in plan["items"]:
        rel, act = it["rel_path"], it["action"]
        if act not in ("copy", "touch", "delete") or ".git" in rel.split("/"):
            continue
        if not write:
            continue
        target = os.path.join(dst, rel)
        try:
            if act == "delete":
                os.remove(target)
                done["deleted"] += 1
                parent = os.path.dirname(target)
                while len(parent) > len(dst) and os.path.isdir(parent) and not os.listdir(parent):
                    os.rmdir(parent)
                    parent = os.path.dirname(parent)
            else:
                os.makedirs(os.path.dirname(target), exist_ok=True)
                shutil.copy2(os.path.join(src, rel), target)
                done["copied" if act == "copy" else "updated"] += 1
        except OSError as e:
            it["error"] = str(e)
            done["errors"] += 1
    plan["summary"].update(done)
    return plan


def mirror_verify(p):
    prof, src, dst, files, _, there = walk_pair(p)
    items, s = [], {"same": 0, "changed": 0, "missing": 0, "extra": 0, "errors": 0}
    for rel in sorted(files):
        if rel not in there:
            state = "missing"
        else:
            try:
                state = "same" if file_hash(files[rel]) == file_hash(there[rel]) else "changed"
            except OSError:
                state = "errors"
        s[state] += 1
        if state != "same":
            items.append({"action": state, "rel_path": rel})
    for rel in sorted(set(there) - set(files)):
        s["extra"] += 1
        items.append({"action": "extra", "rel_path": rel})
    differs = s["changed"] + s["missing"] + s["errors"] + (s["extra"] if prof.get("mirror", False) else 0)
    return {"profile": prof.get("id", ""), "engine": ENGINE, "verdict": "differs" if differs else "same",
            "summary": s, "items": items}, differs


def cmd_mirror(args, opts):
    if len(args) < 2 or args[0] not in ("plan", "apply", "verify"):
        raise Usage("mirror plan|apply|verify ID [--apply|--dry-run]")
    action, p = args[0], project(args[1])
    if action == "verify":
        result, differs = mirror_verify(p)
        code = 1 if differs else 0
    else:
        result = mirror_plan(p)
        if action == "apply":
            if "apply" in opts and "dry-run" in opts:
                raise Usage("--apply или --dry-run, не оба")
            result = mirror_apply(p, result, "apply" in opts)
        code = 1 if result["summary"]["errors"] else 0
    path = report(p["id"], "mirror-" + action, {"project_id": p["id"], "action": action, "result": result})
    return {"ok": code == 0, "project_id": p["id"], "result": result, "report": path}, code


def cmd_profile(args, opts):
    if not args:
        raise Usage("profile ID")
    p = project(args[0])
    return {"ok": True, "project_id": p["id"], "profile": profile_of(p), "config": str(PROFILES)}


def cmd_check_paths(args, opts):
    if not args:
        raise Usage("check-paths ID --layer L --stdin")
    p = project(args[0])
    folder = layer_folder(p, opts.get("layer", "source"))
    prof = profile_of(p)
    paths = [x.strip() for x in (sys.stdin.read() if "stdin" in opts else "").splitlines() if x.strip()]
    code, out, _ = git(folder, "check-ignore", "--stdin", stdin="\n".join(paths) + "\n") if paths else (1, "", "")
    ignored = [x for x in out.splitlines() if x] if code == 0 else []
    allowed, blocked = [], []
    for rel in paths:
        full = os.path.join(folder, rel)
        why = verdict(rel.replace("\\", "/"), prof, full if os.path.exists(full) else None)
        if why:
            blocked.append({"path": rel, "reason": why})
        elif rel not in ignored:
            allowed.append(rel)
    return {"ok": True, "project_id": p["id"], "profile": prof.get("id", ""), "allowed": allowed,
            "blocked": blocked, "ignored": ignored}


# ---------------------------------------------------------------- проверки

def safety_scan(folder):
    findings, s = [], {"files": 0, "findings": 0, "blockers": 0, "warnings": 0, "errors": 0}
    for dirpath, dirs, names in os.walk(folder):
        dirs[:] = [d for d in dirs if d != ".git"]
        for n in names:
            full = os.path.join(dirpath, n)
            rel = os.path.relpath(full, folder).replace(os.sep, "/")
            s["files"] += 1
            try:
                size = os.path.getsize(full)
                if any(fnmatch.fnmatchcase(n, m) for m in SECRET_NAMES):
                    findings.append({"path": rel, "rel_path": rel, "flags": ["secret-name"], "severity": "blocker"})
                if size > HEAVY_MB * 1024 * 1024:
                    findings.append({"path": rel, "rel_path": rel, "flags": ["heavy"], "severity": "warning",
                                     "size": size})
                    continue
                if size > 2 * 1024 * 1024:
                    continue
                data = Path(full).read_bytes()
                if b"\0" in data[:8192]:
                    continue
                for no, line in enumerate(data.decode("utf-8", "replace").splitlines(), 1):
                    flags = [name for name, rx in TOKENS if rx.search(line)]
                    if flags:
                        findings.append({"path": rel, "rel_path": rel, "flags": flags, "line": no,
                                         "severity": "blocker"})
            except OSError as e:
                s["errors"] += 1
                findings.append({"path": rel, "rel_path": rel, "flags": ["unreadable"], "severity": "error",
                                 "error": str(e)})
    s["findings"] = len(findings)
    s["blockers"] = sum(f["severity"] == "blocker" for f in findings)
    s["warnings"] = sum(f["severity"] == "warning" for f in findings)
    return {"folder": folder, "summary": s, "findings": findings}


def cmd_safety(args, opts):
    if not args:
        raise Usage("safety ID --layer L")
    p = project(args[0])
    layer = opts.get("layer", "source")
    folder = layer_folder(p, layer)
    if not Path(folder).is_dir():
        raise No(f"нет папки слоя: {folder}")
    result = safety_scan(folder) | {"layer": layer}
    code = 1 if result["summary"]["blockers"] or result["summary"]["errors"] else 0
    path = report(p["id"], "safety-" + layer, {"project_id": p["id"], "result": result})
    return {"ok": code == 0, "project_id": p["id"], "result": result, "report": path}, code


def cmd_blake3(args, opts):
    return {"ok": True, "result": {"engine": ENGINE, "blake3": _blake3 is not None,
                                   "fallback": "" if _blake3 else "sha256",
                                   "probe": (_blake3.blake3(b"abc") if _blake3 else hashlib.sha256(b"abc")).hexdigest()}}


def which(*names):
    for n in names:
        found = shutil.which(n)
        if found:
            return found
    return ""


def version_of(exe):
    try:
        out = subprocess.run([exe, "--version"], capture_output=True, text=True, timeout=10).stdout
    except (OSError, subprocess.TimeoutExpired):
        return ""
    m = re.search(r"\d+\.\d+[\w.]*", out)
    return m.group(0) if m else ""


def cmd_tools(args, opts):
    out = {"ok": True}
    for key, names in (("git", ["git"]), ("gh", ["gh"]), ("glab", ["glab"]), ("vscode", ["code", "codium"])):
        path = which(*names)
        out[key] = {"found": bool(path), "path": path, "version": version_of(path) if path and key != "vscode" else ""}
    out["blake3"] = {"found": _blake3 is not None, "path": ENGINE, "version": "" if _blake3 else "SHA-256"}
    return out


def cmd_storage(args, opts):
    layout = read_json(LAYOUT, {})
    if "reset-projects-root" in opts:
        layout.pop("full_projects_root", None)
        write_json(LAYOUT, layout)
    elif "projects-root" in opts:
        folder = Path(opts["projects-root"]).resolve()
        if not folder.is_dir():
            raise No(f"нет папки {folder}")
        layout["full_projects_root"] = str(folder)
        write_json(LAYOUT, layout)
    proot = projects_root()
    proot.mkdir(parents=True, exist_ok=True) if proot == SHIPPED_ROOT else None
    roots = {"program_root": {"path": str(ROOT), "shipped": str(ROOT), "chosen_here": False},
             "full_projects_root": {"path": str(proot), "shipped": str(SHIPPED_ROOT),
                                    "chosen_here": "full_projects_root" in layout}}
    for key in ("hub_data_root", "docs_root"):
        roots[key] = {"path": layout.get(key, ""), "shipped": "", "chosen_here": key in layout}
    for r in roots.values():
        r["exists"] = bool(r["path"]) and Path(r["path"]).is_dir()
    reg, err = load_registry()
    off = {"source": [], "projection": [], "docs": []}

    def under(path, key):
        base = roots[key]["path"]
        return not base or Path(path).resolve().is_relative_to(Path(base).resolve())
    for r in reg["projects"]:
        title = r.get("title", r.get("id", ""))
        src, mir, docs = (absolute(r.get(k, "")) for k in LAYER_KEYS.values())
        if not src or not Path(src).is_dir():
            off["source"].append(title)
        if mir and not under(mir, "hub_data_root"):
            off["projection"].append(title)
        if docs and not under(docs, "docs_root"):
            off["docs"].append(title)
    return {"ok": True, "config": str(LAYOUT),
            "result": {"projects_root": str(proot), "registry": str(registry_file()), "engine": ENGINE,
                       "projects": len(reg["projects"]), "registry_error": err, "roots": roots, "off_layout": off}}


def cmd_next_version(args, opts):
    repo, serie = opts.get("repo", ""), opts.get("series", "")
    bump = opts.get("bump", "patch")
    if not repo or bump not in ("patch", "minor", "major"):
        raise Usage("next-version --repo R --series S --bump patch|minor|major")
    serie = re.sub(r"[^a-z0-9._-]+", "-", serie.lower()).strip("-._") or "checkpoint"
    code, out, err = git(repo, "tag", "--list", serie + "-v*")
    if code != 0:
        raise No(err or "git tag не прочитался")
    found = []
    for tag in out.split():
        m = re.fullmatch(re.escape(serie) + r"-v(\d+)\.(\d+)\.(\d+)", tag)
        if m:
            found.append((tuple(map(int, m.groups())), tag))
    (ma, mi, pa), last = max(found) if found else ((0, 0, 0), "")
    ma, mi, pa = (ma + 1, 0, 0) if bump == "major" else (ma, mi + 1, 0) if bump == "minor" else (ma, mi, pa + 1)
    version = f"v{ma}.{mi}.{pa}"
    return {"ok": True, "series": serie, "last": last, "version": version, "tag": f"{serie}-{version}"}


# ---------------------------------------------------------------- пакет, workspace, лаборатория

def status_row(p):
    row = {"project_id": p["id"], "title": p.get("title", p["id"])}
    mirror = p.get("projection_path", "")
    layer = "mirror" if mirror and (Path(mirror) / ".git").exists() else "source"
    folder = p.get(LAYER_KEYS[layer], "")
    row |= {"layer": layer, "path": folder}
    if not folder or not Path(folder).is_dir():
        return row | {"error": f"нет папки: {folder or layer}"}
    kind, parent = repo_kind(folder)
    row["repo"] = kind
    if kind == "none":
        return row
    if kind == "parent":
        row["inside"] = parent
    code, out, err = git(folder, "status", "--porcelain=v1", "-b", "--", ".")
    if code != 0:
        return row | {"error": err}
    lines = out.splitlines()
    head = lines[0][3:] if lines and lines[0].startswith("## ") else ""
    row["branch"] = re.split(r"\.\.\.| ", head.replace("No commits yet on ", ""))[0]
    row["ahead"] = int((re.search(r"ahead (\d+)", head) or [0, 0])[1])
    row["behind"] = int((re.search(r"behind (\d+)", head) or [0, 0])[1])
    row["files"] = len(lines) - (1 if head else 0)
    return row


def cmd_batch(args, opts):
    if not args or args[0] not in ("status", "mirror-plan", "safety", "verify"):
        raise Usage("batch status|mirror-plan|safety|verify")
    action = args[0]
    reg, err = load_registry()
    if err:
        raise No(err)
    rows, summary = [], {"projects": 0, "ok": 0, "attention": 0, "errors": 0}
    for r in reg["projects"]:
        try:
            p = project(r["id"])
            if action == "status":
                row = status_row(p)
                bad = bool(row.get("files"))
            else:
                row = {"project_id": p["id"], "title": p.get("title", p["id"])}
                if action == "safety":
                    res = safety_scan(layer_folder(p, "source"))
                    bad = res["summary"]["blockers"] > 0
                    row["report"] = report(p["id"], "safety-source", {"project_id": p["id"], "result": res})
                elif action == "mirror-plan":
                    res = mirror_plan(p)
                    bad = any(res["summary"][k] for k in ("copy", "touch", "delete"))
                    row["report"] = report(p["id"], "mirror-plan", {"project_id": p["id"], "result": res})
                else:
                    res, differs = mirror_verify(p)
                    bad = differs > 0
                    row["report"] = report(p["id"], "mirror-verify", {"project_id": p["id"], "result": res})
                row["summary"] = {k: v for k, v in res["summary"].items() if not isinstance(v, dict)}
        except (No, Usage, OSError) as e:
            row = {"project_id": r.get("id", ""), "title": r.get("title", ""), "error": str(e)}
            bad = True
        summary["projects"] += 1
        summary["errors" if "error" in row else "attention" if bad else "ok"] += 1
        rows.append(row)
    path = report("", "batch-" + action, {"action": action, "summary": summary, "results": rows})
    code = 1 if action != "status" and (summary["attention"] or summary["errors"]) else 0
    return {"ok": code == 0, "action": action, "summary": summary, "results": rows, "report": path}, code


def cmd_workspace(args, opts):
    reg, err = load_registry()
    if err:
        raise No(err)
    folders = []
    for r in reg["projects"]:
        p = shown(r)
        for layer, key in LAYER_KEYS.items():
            if p[key] and p["layers"][layer]["exists"]:
                folders.append({"name": f"{p['title']} · {layer}", "path": p[key]})
    path = projects_root() / "hub_projects.code-workspace"
    write_json(path, {"folders": folders, "settings": {}})
    return {"ok": True, "workspace": str(path), "folders": len(folders)}


def cmd_lab(args, opts):
    if not args or args[0] != "create":
        raise Usage("lab create [--replace] [--register]")
    sys.path.insert(0, str(Path(__file__).resolve().parent))
    import lab
    made = lab.create(ROOT, "replace" in opts)
    if "register" in opts:
        reg, err = load_registry()
        if err:
            raise No(err)
        for m in made:
            r = record(reg, m["id"])
            if r is None:
                r = {"id": m["id"]}
                reg["projects"].append(r)
            r.update({"title": m.get("title", m["id"]), "source_path": stored(m.get("source_path", "")),
                      "projection_path": stored(m.get("projection_path", "")), "docs_path": stored(m.get("docs_path", "")),
                      "profile": r.get("profile") or default_profile_id(), "default_branch": m.get("default_branch", "main")})
        if made and record(reg, reg["active_project_id"]) is None:
            reg["active_project_id"] = made[0]["id"]
        save_registry(reg)
    return {"ok": True, "repos": {m["id"]: m.get("source_path", "") for m in made},
            "lab_md": str(ROOT / "examples" / "lab" / "LAB.md"), "registered": "register" in opts}


def cmd_canon(args, opts):
    return read_json(Path(__file__).resolve().parent / "canon.json", {"ok": False, "entries": []})


# ---------------------------------------------------------------- вызов

VALUED = {"source", "mirror", "docs", "branch", "layer", "projects-root", "depth", "repo", "series", "bump"}
COMMANDS = {"canon": cmd_canon, "projects": cmd_projects, "profile": cmd_profile, "check-paths": cmd_check_paths,
            "mirror": cmd_mirror, "safety": cmd_safety, "blake3": cmd_blake3, "storage": cmd_storage,
            "tools": cmd_tools, "next-version": cmd_next_version, "batch": cmd_batch, "workspace": cmd_workspace,
            "lab": cmd_lab}


def parse(argv):
    args, opts, i = [], {}, 0
    while i < len(argv):
        a = argv[i]
        if a.startswith("--"):
            name = a[2:]
            if name in VALUED:
                if i + 1 >= len(argv):
                    raise Usage(f"{a}: нет значения")
                opts[name] = argv[i + 1]
                i += 1
            else:
                opts[name] = True
        else:
            args.append(a)
        i += 1
    return args, opts


def main():
    try:
        args, opts = parse(sys.argv[1:])
        if not args or args[0] not in COMMANDS:
            raise Usage("команды: " + " ".join(COMMANDS))
        out = COMMANDS[args[0]](args[1:], opts)
        obj, code = out if isinstance(out, tuple) else (out, 0)
        answer(obj, code)
    except Usage as e:
        answer({"ok": False, "error": "usage: " + str(e)}, 2)
    except (No, ValueError) as e:
        answer({"ok": False, "error": str(e)}, 1)


if __name__ == "__main__":
    main()
