"""
Stand-in for Robot Framework's robot command, written from the suite that the recorder writes and from what
quick replay reads back. `robot --outputdir DIR SUITE.robot` runs the suite for real: its Variables, Settings
(Library, Suite Setup, Suite Teardown), Keywords (without arguments) and Test Cases sections, cells split by two
or more spaces, comments, ${name} = assignments, ${True}, ${False}, ${None} and variables inside cells,
backslash escapes and name=value arguments. Its keywords are the suite's own, Set Variable, Sleep and the
library's methods. It prints each test's PASS or FAIL with the failing keyword's message and a closing
"N tests, N passed, N failed", writes output.xml, log.html and report.html into DIR, and exits with the
number of failed tests.
"""
import argparse
import html
import importlib
import inspect
import os
import re
import sys
import time
import xml.etree.ElementTree as ET
from collections import ChainMap

SEPARATOR = re.compile(r" {2,}|\t")
ASSIGNMENT = re.compile(r"\$\{([^{}]+)\}\s*=?")
VARIABLE = re.compile(r"\$\{([^{}]+)\}")
# An escaped character, or a variable inside a cell.
TOKEN = re.compile(r"\\(.)|\$\{([^{}]+)\}", re.S)
NAMED = re.compile(r"([^=\\]+)=(.*)", re.S)
ESCAPES = {"n": "\n", "r": "\r", "t": "\t"}
CONSTANTS = {"true": True, "false": False, "none": None}
# Exceptions whose name the message leaves out.
GENERIC = ("AssertionError", "Exception", "RuntimeError")
WIDTH = 78


class KeywordFailure(Exception):
    pass


def normalize(name):
    return name.lower().replace(" ", "").replace("_", "")


def parse(path):
    """The suite file's data lines by section, as (indented, cells), without comments."""
    sections, current = {}, None
    with open(path, encoding="utf-8") as source:
        for line in source:
            if line.startswith("*"):
                current = sections.setdefault(normalize(line.strip("*\r\n \t")), [])
                continue
            cells = SEPARATOR.split(line.strip())
            for i, cell in enumerate(cells):
                if cell.startswith("#"):
                    cells = cells[:i]
                    break
            if current is not None and cells and cells[0]:
                current.append((line[:1].isspace(), cells))
    return sections


def items(lines):
    """The named tests or keywords of a section, as (name, steps)."""
    result = []
    for indented, cells in lines:
        if not indented:
            result.append((cells[0], [cells[1:]] if len(cells) > 1 else []))
        elif result:
            result[-1][1].append(cells)
    return result


def set_variable(*values):
    return values[0] if len(values) == 1 else list(values)


def sleep(time_):
    match = re.fullmatch(r"\s*(\d+(?:\.\d*)?|\.\d+)\s*(ms|s)?\s*", str(time_))
    if not match:
        raise ValueError("Invalid time string '{}'.".format(time_))
    time.sleep(float(match.group(1)) / (1000 if match.group(2) == "ms" else 1))


class Suite:

    def __init__(self, path):
        sections = parse(path)
        self.name = os.path.splitext(os.path.basename(path))[0].replace("_", " ").title()
        self.variables = {}
        for _, cells in sections.get("variables", []):
            name = ASSIGNMENT.fullmatch(cells[0])
            if name:
                self.variables[normalize(name.group(1))] = self.resolve(" ".join(cells[1:]), self.variables)
        self.keywords = {"setvariable": set_variable, "sleep": sleep}
        self.setup = self.teardown = None
        for _, cells in sections.get("settings", []):
            setting = normalize(cells[0])
            if setting == "library":
                self.import_library(cells[1])
            elif setting == "suitesetup":
                self.setup = cells[1:]
            elif setting == "suiteteardown":
                self.teardown = cells[1:]
        for name, steps in items(sections.get("keywords", [])):
            self.keywords[normalize(name)] = steps
        self.tests = items(sections.get("testcases", []))

    def import_library(self, name):
        """The library's public methods as keywords: a class named as its module, or the module itself."""
        try:
            module = importlib.import_module(name)
        except Exception as e:
            print("[ ERROR ] Importing library '{}' failed: {}".format(name, message(e)), file=sys.stderr)
            return
        library = getattr(module, name, module)
        library = library() if inspect.isclass(library) else library
        for member, method in inspect.getmembers(library, callable):
            if not member.startswith("_"):
                self.keywords[normalize(member)] = method

    def value(self, name, variables):
        key = normalize(name)
        if key in variables:
            return variables[key]
        if key in CONSTANTS:
            return CONSTANTS[key]
        raise KeywordFailure("Variable '${{{}}}' not found.".format(name))

    def resolve(self, cell, variables):
        """A cell's value: a lone variable keeps its value's type, else its variables and escapes make text."""
        whole = VARIABLE.fullmatch(cell)
        if whole:
            return self.value(whole.group(1), variables)
        return TOKEN.sub(lambda token: str(self.value(token.group(2), variables)) if token.group(1) is None
                         else ESCAPES.get(token.group(1), token.group(1)), cell)

    def arguments(self, keyword, cells, variables):
        """Positional and named arguments: name=value is named when the keyword has an argument of that name."""
        try:
            parameters = inspect.signature(keyword).parameters.values()
        except (TypeError, ValueError):
            parameters = []
        names = [p.name for p in parameters if p.kind in (p.POSITIONAL_OR_KEYWORD, p.KEYWORD_ONLY)]
        positional, named = [], {}
        for cell in cells:
            match = NAMED.fullmatch(cell)
            if match and match.group(1) in names:
                named[match.group(1)] = self.resolve(match.group(2), variables)
            elif named:
                raise KeywordFailure("Positional argument cannot be used after named arguments.")
            else:
                positional.append(self.resolve(cell, variables))
        return positional, named

    def run(self, cells, variables, log, depth=0):
        """Runs one step, logged as [depth, keyword, arguments, status, message]; a failure raises KeywordFailure."""
        assignment = ASSIGNMENT.fullmatch(cells[0])
        if assignment:
            cells = cells[1:]
        entry = [depth, cells[0], cells[1:], "FAIL", ""]
        log.append(entry)
        keyword = self.keywords.get(normalize(cells[0]))
        try:
            if keyword is None:
                raise KeywordFailure("No keyword with name '{}' found.".format(cells[0]))
            if isinstance(keyword, list):
                if len(cells) > 1:
                    raise KeywordFailure("Keyword '{}' expected 0 arguments, got {}.".format(cells[0], len(cells) - 1))
                scope = ChainMap({}, self.variables)
                for step in keyword:
                    self.run(step, scope, log, depth + 1)
                result = None
            else:
                positional, named = self.arguments(keyword, cells[1:], variables)
                result = keyword(*positional, **named)
        except KeywordFailure as e:
            entry[4] = str(e)
            raise
        except Exception as e:
            entry[4] = message(e)
            raise KeywordFailure(entry[4]) from None
        entry[3] = "PASS"
        if assignment:
            variables[normalize(assignment.group(1))] = result
        return result

    def execute(self):
        """Each test's [name, status, message, log], and the suite setup's and teardown's log."""
        results, suite_log, setup_failure = [], [], None
        if self.setup:
            try:
                self.run(self.setup, ChainMap({}, self.variables), suite_log)
            except KeywordFailure as e:
                setup_failure = str(e)
        for name, steps in self.tests:
            result = [name, "PASS", "", []]
            results.append(result)
            try:
                if setup_failure is not None:
                    raise KeywordFailure("Parent suite setup failed:\n" + setup_failure)
                variables = ChainMap({}, self.variables)
                for step in steps:
                    self.run(step, variables, result[3])
            except KeywordFailure as e:
                result[1:3] = ["FAIL", str(e)]
        if self.teardown:
            try:
                self.run(self.teardown, ChainMap({}, self.variables), suite_log)
            except KeywordFailure as e:
                for result in results:
                    result[1:3] = ["FAIL", (result[2] + "\n\nAlso p" if result[2] else "P") + "arent suite teardown failed:\n" + str(e)]
        return results, suite_log


def message(error):
    text, kind = str(error), type(error).__name__
    if not text:
        return kind
    return text if kind in GENERIC else "{}: {}".format(kind, text)


def table(rows):
    return "<table border=\"1\">\n" + "\n".join(
        "<tr>" + "".join("<td>{}</td>".format(html.escape(str(cell))) for cell in row) + "</tr>" for row in rows) + "\n</table>"


def page(title, summary, body):
    return ("<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>{0}</title></head>\n<body>\n<h1>{0}</h1>\n"
            "<p>{1}</p>\n{2}\n</body>\n</html>\n").format(html.escape(title), html.escape(summary), body)


def keyword_rows(log):
    return [("\u00a0" * 4 * (depth + 1) + "    ".join([keyword] + arguments), status, text)
            for depth, keyword, arguments, status, text in log]


def write_outputs(directory, suite, source, results, suite_log, summary):
    """output.xml, log.html and report.html in the output folder; their paths."""
    os.makedirs(directory, exist_ok=True)
    paths = [os.path.abspath(os.path.join(directory, name)) for name in ("output.xml", "log.html", "report.html")]
    root = ET.Element("robot", generated=time.strftime("%Y-%m-%dT%H:%M:%S"))
    element = ET.SubElement(root, "suite", name=suite.name, source=os.path.abspath(source))
    for name, status, text, log in results:
        test = ET.SubElement(element, "test", name=name)
        for depth, keyword, arguments, keyword_status, keyword_text in log:
            ET.SubElement(test, "kw", name=keyword, level=str(depth), status=keyword_status, message=keyword_text).text = "    ".join(arguments)
        ET.SubElement(test, "status", status=status).text = text
    ET.SubElement(root, "statistics").text = summary
    ET.ElementTree(root).write(paths[0], encoding="UTF-8", xml_declaration=True)

    title = suite.name + " Log"
    body = "<h2>Suite Setup and Teardown</h2>\n" + table(keyword_rows(suite_log))
    for name, status, text, log in results:
        body += "\n<h2>{}</h2>\n".format(html.escape(name)) + table([(name, status, text)] + keyword_rows(log))
    with open(paths[1], "w", encoding="utf-8") as out:
        out.write(page(title, summary, body))
    with open(paths[2], "w", encoding="utf-8") as out:
        out.write(page(suite.name + " Report", summary, table([("Name", "Status", "Message")] + [r[:3] for r in results])
                       + "\n<p><a href=\"log.html\">Log</a></p>"))
    return paths


def main(argv=None):
    parser = argparse.ArgumentParser(prog="robot")
    parser.add_argument("--outputdir", "-d", default=".")
    parser.add_argument("source")
    options = parser.parse_args(argv)
    suite = Suite(options.source)
    results, suite_log = suite.execute()
    failed = sum(1 for result in results if result[1] == "FAIL")
    summary = "{} tests, {} passed, {} failed".format(len(results), len(results) - failed, failed)

    print("=" * WIDTH)
    print(suite.name)
    print("=" * WIDTH)
    for name, status, text, _ in results:
        print("{:<{}}| {} |".format(name, WIDTH - 8, status))
        if text:
            print(text)
        print("-" * WIDTH)
    print("{:<{}}| {} |".format(suite.name, WIDTH - 8, "FAIL" if failed else "PASS"))
    print(summary)
    print("=" * WIDTH)
    for label, path in zip(("Output:", "Log:", "Report:"), write_outputs(options.outputdir, suite, options.source, results, suite_log, summary)):
        print("{:<8} {}".format(label, path))
    return min(failed, 250)


if __name__ == "__main__":
    sys.exit(main())
