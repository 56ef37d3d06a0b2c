"""Учебная лаборатория: десять репозиториев в examples/lab с постоянными хэшами.

create(root, replace) строит их заново и пишет LAB.md; hub_cli.py вносит их в реестр.
"""
import os
import pathlib
import shutil
import subprocess
import tempfile

NAME, EMAIL = "Учебный Автор", "lab@example.invalid"
START = 1736920800  # 2025-01-15 09:00 +0300, от него идут все даты


class Repo:
    """Папка с git: каждая запись в историю сдвигает часы на 17 минут."""

    def __init__(self, path, tick=0):
        self.path = pathlib.Path(path)
        self.tick = tick

    def env(self):
        stamp = "%d +0300" % (START + self.tick * 17 * 60)
        env = dict(os.environ)
        env.update({
            "GIT_AUTHOR_NAME": NAME, "GIT_AUTHOR_EMAIL": EMAIL, "GIT_AUTHOR_DATE": stamp,
            "GIT_COMMITTER_NAME": NAME, "GIT_COMMITTER_EMAIL": EMAIL, "GIT_COMMITTER_DATE": stamp,
            "GIT_CONFIG_GLOBAL": os.devnull, "GIT_CONFIG_NOSYSTEM": "1", "GIT_TERMINAL_PROMPT": "0",
            "LC_ALL": "C",
        })
        return env

    def git(self, *args, cwd=None):
        cmd = ["git", "-c", "init.defaultBranch=main", "-c", "commit.gpgsign=false",
            "-c", "tag.gpgsign=false", "-c", "core.autocrlf=false", "-c", "advice.detachedHead=false", *args]
        r = subprocess.run(cmd, cwd=str(cwd or self.path), env=self.env(),
            capture_output=True, text=True, encoding="utf-8")
        if r.returncode != 0:
            raise RuntimeError("git %s: %s" % (" ".join(args), (r.stderr or r.stdout).strip()))
        return r.stdout.strip()

    def write(self, name, text):
        f = self.path / name
        f.parent.mkdir(parents=True, exist_ok=True)
        f.write_bytes(text.encode("utf-8"))

    def commit(self, message, files=None, *extra):
        """Пишет файлы, добавляет всё и коммитит; возвращает хэш."""
        for name, text in (files or {}).items():
            self.write(name, text)
        self.git("add", "-A")
        self.tick += 1
        self.git("commit", "-q", "-m", message, *extra)
        return self.git("rev-parse", "HEAD")

    def step(self, *args):
        """Команда, что пишет в историю (слияние, тег, stash): со своей датой."""
        self.tick += 1
        return self.git(*args)


def init(path):
    path.mkdir(parents=True)
    repo = Repo(path)
    repo.git("init", "-q")
    return repo


def lab_first(d):
    r = init(d)
    r.write("README.md", "# Мой первый проект\n\nЗдесь будет описание.\n")
    r.write("hello.txt", "Привет, git!\n")
    return {}


def lab_index(d):
    r = init(d)
    r.commit("Начало: план и заметки", {"plan.txt": "1. Купить хлеб\n2. Позвонить маме\n", "notes.txt": "Заметки\n"})
    r.write("plan.txt", "1. Купить хлеб\n2. Позвонить маме\n3. Полить цветы\n")
    r.git("add", "plan.txt")
    r.write("plan.txt", "1. Купить хлеб и молоко\n2. Позвонить маме\n3. Полить цветы\n")
    r.write("notes.txt", "Заметки\nИндекс - это черновик следующего коммита.\n")
    r.write("staged-new.txt", "Новый файл, уже в индексе.\n")
    r.git("add", "staged-new.txt")
    r.write("todo.txt", "Новый файл, git о нём ещё не знает.\n")
    return {}


def lab_branches(d):
    r = init(d)
    r.commit("Страница: заголовок", {"index.html": "<h1>Сайт</h1>\n"})
    r.git("switch", "-q", "-c", "feature/menu")
    r.commit("Меню: пункты", {"menu.html": "<ul><li>Главная</li></ul>\n"})
    r.commit("Меню: ещё пункт", {"menu.html": "<ul><li>Главная</li><li>О нас</li></ul>\n"})
    r.git("switch", "-q", "main")
    r.commit("Страница: текст", {"index.html": "<h1>Сайт</h1>\n<p>Добро пожаловать.</p>\n"})
    r.step("merge", "-q", "--no-ff", "-m", "Слияние feature/menu", "feature/menu")
    r.git("switch", "-q", "-c", "feature/footer")
    r.commit("Подвал страницы", {"footer.html": "<footer>2025</footer>\n"})
    r.git("switch", "-q", "main")
    return {}


def lab_conflict(d):
    r = init(d)
    r.commit("Настройки", {"settings.txt": "Тема: светлая\nЦвет: синий\nШрифт: 14\n"})
    r.git("switch", "-q", "-c", "colour")
    r.commit("Цвет: красный", {"settings.txt": "Тема: светлая\nЦвет: красный\nШрифт: 14\n"})
    r.git("switch", "-q", "main")
    r.commit("Цвет: зелёный", {"settings.txt": "Тема: светлая\nЦвет: зелёный\nШрифт: 14\n"})
    return {}


def lab_behind(d):
    d.mkdir(parents=True)
    server = (d / "server.git").resolve()
    Repo(d).git("init", "-q", "--bare", str(server))
    r = Repo(d / "local")
    r.git("clone", "-q", str(server), str(r.path), cwd=d)
    r.commit("Рецепт: ингредиенты", {"recipe.txt": "Мука, яйца, молоко\n"})
    r.commit("Рецепт: шаги", {"recipe.txt": "Мука, яйца, молоко\n\n1. Смешать\n2. Жарить\n"})
    r.git("push", "-q", "-u", "origin", "main")
    with tempfile.TemporaryDirectory() as tmp:
        mate = Repo(pathlib.Path(tmp) / "mate", r.tick)
        mate.git("clone", "-q", str(server), str(mate.path), cwd=tmp)
        mate.commit("Рецепт: соль (коллега)", {"recipe.txt": "Мука, яйца, молоко, соль\n\n1. Смешать\n2. Жарить\n"})
        mate.commit("Рецепт: подача (коллега)", {"serve.txt": "Подавать горячими со сметаной.\n"})
        mate.git("push", "-q", "origin", "main")
    r.git("fetch", "-q", "origin")
    return {}


def lab_stash(d):
    r = init(d)
    r.commit("Письмо: черновик", {"letter.txt": "Здравствуйте!\n\nС уважением.\n", "list.txt": "яблоки\n"})
    r.write("letter.txt", "Здравствуйте, Анна!\n\nС уважением.\n")
    r.step("stash", "push", "-q", "-m", "обращение по имени")
    r.write("list.txt", "яблоки\nгруши\n")
    r.write("idea.txt", "Идея: добавить открытку.\n")
    r.step("stash", "push", "-q", "-u", "-m", "список и идея")
    return {}


def lab_tags(d):
    r = init(d)
    r.commit("Калькулятор: сложение", {"calc.py": "def add(a, b):\n    return a + b\n"})
    r.step("tag", "-a", "v0.1.0", "-m", "Первая версия")
    r.commit("Калькулятор: вычитание", {"sub.py": "def sub(a, b):\n    return a - b\n"})
    r.step("tag", "-a", "v0.2.0", "-m", "Вычитание")
    r.commit("Калькулятор: умножение", {"mul.py": "def mul(a, b):\n    return a * b\n"})
    r.step("tag", "-a", "v1.0.0", "-m", "Версия 1.0")
    r.commit("Калькулятор: деление", {"div.py": "def div(a, b):\n    return a / b\n"})
    r.commit("README", {"README.md": "# Калькулятор\n"})
    return {}


def lab_lost(d):
    r = init(d)
    r.commit("Дневник: понедельник", {"diary.txt": "Пн: начал учить git.\n"})
    r.commit("Дневник: вторник", {"diary.txt": "Пн: начал учить git.\nВт: ветки.\n"})
    lost = r.commit("Дневник: среда - важная запись", {"diary.txt": "Пн: начал учить git.\nВт: ветки.\nСр: всё понял!\n"})
    r.step("reset", "-q", "--hard", "HEAD~1")
    r.git("update-ref", "-d", "ORIG_HEAD")
    return {"lost": lost}


def lab_revert(d):
    r = init(d)
    r.commit("Цены: хлеб", {"prices.txt": "хлеб 50\n"})
    r.commit("Цены: молоко", {"prices.txt": "хлеб 50\nмолоко 90\n"})
    bad = r.commit("Цены: ошибка - хлеб 5000", {"prices.txt": "хлеб 5000\nмолоко 90\n"})
    r.commit("Цены: сыр", {"cheese.txt": "сыр 700\n"})
    return {"bad": bad}


def lab_pair(d):
    src, mir = d / "source", d / "mirror"
    src.mkdir(parents=True)
    first = {"README.md": "# Сайт пары\n", "page.html": "<h1>Пара</h1>\n"}
    r = init(mir)
    r.commit("Копия из ИСХОДНИКА", first)
    s = Repo(src)
    for name, text in first.items():
        s.write(name, text)
    s.write("page.html", "<h1>Пара</h1>\n<p>Новый абзац в исходнике.</p>\n")
    s.write("about.html", "<p>Новая страница, в копии её ещё нет.</p>\n")
    return {}


# (папка, название, строитель, что внутри и что попробовать)
LABS = [
    ("01-first-commit", "Первый коммит", lab_first,
        "Пустой репозиторий: файлы есть, коммитов нет.",
        "Добавьте файлы в индекс и сделайте первый коммит."),
    ("02-index", "Индекс", lab_index,
        "Один коммит; plan.txt изменён и в индексе, и поверх него; notes.txt изменён; staged-new.txt в индексе; todo.txt не отслеживается.",
        "Сравните «в индексе» и «не в индексе», уберите файл из индекса, добавьте нужное и закоммитьте."),
    ("03-branches", "Ветки и слияние", lab_branches,
        "Ветка feature/menu уже влита в main коммитом слияния; ветка feature/footer ещё не влита.",
        "Посмотрите граф, переключитесь на feature/footer и обратно, влейте её в main."),
    ("04-conflict", "Конфликт", lab_conflict,
        "main и colour поменяли одну и ту же строку settings.txt по-разному.",
        "Влейте colour в main, разрешите конфликт в settings.txt или отмените слияние (merge --abort)."),
    ("05-behind", "Отставание от «сервера»", lab_behind,
        "local - клон; его origin - голый репозиторий server.git в той же папке, где коллега добавил два коммита (уже получены fetch).",
        "Увидьте ↓2, сделайте pull; потом свой коммит и push на «сервер»."),
    ("06-stash", "Отложенное (stash)", lab_stash,
        "Чистое рабочее дерево и два отложенных набора правок: «обращение по имени» и «список и идея» (с новым файлом).",
        "Посмотрите список stash, верните правки (stash pop), отложите свои."),
    ("07-tags", "Теги версий", lab_tags,
        "Аннотированные теги v0.1.0, v0.2.0, v1.0.0 и два коммита после последнего тега.",
        "Посмотрите теги, поставьте следующую версию на HEAD."),
    ("08-lost", "«Потерянный» коммит", lab_lost,
        "Коммит «Дневник: среда» сброшен reset --hard: ни ветка, ни тег на него не указывают, он виден только в reflog.",
        "Найдите его в reflog и верните: ветка на нём или reset --hard на него."),
    ("09-revert", "Откат", lab_revert,
        "Третий коммит внёс ошибку (хлеб 5000), после него есть хороший коммит.",
        "Отмените ошибочный коммит через revert, не трогая остальную историю."),
    ("10-pair", "Пара ИСХОДНИК + GIT-КОПИЯ", lab_pair,
        "source - рабочая папка без .git; mirror - её git-копия с одним коммитом. В source page.html изменён и есть новый about.html.",
        "Постройте план зеркала, примените его и закоммитьте изменения в копии."),
]


def create(root, replace):
    """Строит examples/lab заново; возвращает записи проектов для реестра."""
    lab = pathlib.Path(root) / "examples" / "lab"
    if lab.exists():
        if not replace:
            raise FileExistsError("лаборатория уже есть: %s (нужен --replace)" % lab)
        # объекты git только для чтения: на Windows снять флаг и удалить снова
        shutil.rmtree(lab, onerror=lambda f, path, _: (os.chmod(path, 0o700), f(path)))
    lab.mkdir(parents=True)
    projects, text = [], ["# Учебная лаборатория", "",
        "Десять учебных репозиториев. Ломайте смело: «создать заново» строит их снова - те же коммиты, те же хэши.",
        "Автор всех коммитов: %s <%s>." % (NAME, EMAIL), ""]
    for folder, title, build, inside, todo in LABS:
        d = lab / folder
        marks = build(d)
        pair = folder == "10-pair"
        source = d / ("source" if pair else "local" if folder == "05-behind" else "")
        projects.append({
            "id": "lab-" + folder, "title": "Лаборатория: " + title,
            "source_path": str(source), "projection_path": str(d / "mirror") if pair else "",
            "docs_path": "", "default_branch": "main",
        })
        text += ["## %s - %s" % (folder, title), "", "Папка: `%s`" % source.relative_to(lab)
            + ("; GIT-КОПИЯ: `10-pair/mirror`" if pair else ""), "",
            "Что внутри: " + inside, "", "Попробуйте: " + todo, ""]
        for key, sha in marks.items():
            text += [{"lost": "Потерянный коммит", "bad": "Ошибочный коммит"}[key] + ": `%s`" % sha[:12], ""]
    (lab / "LAB.md").write_bytes("\n".join(text).encode("utf-8"))
    return projects
