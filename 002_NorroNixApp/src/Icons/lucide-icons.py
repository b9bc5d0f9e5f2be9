#!/usr/bin/env python3
"""Writes lucide.txt, the icon outlines IconView draws, from npm's lucide-static package.

Usage: cd /tmp && npm install lucide-static
       python3 lucide-icons.py /tmp/node_modules/lucide-static NAME... > lucide.txt

Each icon becomes one line, its name, a tab, then one path-data string holding all of the SVG's
elements (path, circle, ellipse, rect, line, polyline, polygon) on Lucide's 24 x 24 box. Every
element's first move is written absolute, since joined paths would otherwise read a leading 'm'
relative to the previous element's end.
"""
import re
import sys
import xml.etree.ElementTree as ET

NUM = r'[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?'
ARGS = {'m': 2, 'l': 2, 'h': 1, 'v': 1, 'c': 6, 's': 4, 'q': 4, 't': 2, 'a': 7, 'z': 0}


def fmt(x):
    s = ('%.4f' % float(x)).rstrip('0').rstrip('.')
    return '0' if s in ('-0', '') else s


def tokens(d):
    pos = 0
    while pos < len(d):
        c = d[pos]
        if c.isalpha():
            yield c
            pos += 1
        elif c in ' ,\t\r\n':
            pos += 1
        else:
            m = re.match(NUM, d[pos:])
            yield float(m.group())
            pos += m.end()


def path(d):
    toks = list(tokens(d))
    out, k, cmd, first_relative = [], 0, None, False
    while k < len(toks):
        if isinstance(toks[k], str):
            cmd = toks[k]
            k += 1
            if cmd in 'zZ':
                out.append(cmd)
                continue
            if not out and cmd == 'm':
                cmd, first_relative = 'M', True
        args = toks[k:k + ARGS[cmd.lower()]]
        k += len(args)
        if any(isinstance(a, str) for a in args) or (cmd in 'aA' and not {args[3], args[4]} <= {0, 1}):
            raise ValueError('unexpected path data: ' + d)
        out.append(cmd + ' ' + ' '.join(fmt(a) for a in args))
        # Pairs after a move are lines, relative after 'm' (and after a path's leading 'm').
        if cmd == 'm' or (cmd == 'M' and first_relative):
            cmd = 'l'
        elif cmd == 'M':
            cmd = 'L'
        first_relative = False
    return ' '.join(out)


def element(tag, a):
    n = lambda key, default=0.0: float(a.get(key, default))
    if tag == 'path':
        return path(a['d'])
    if tag in ('circle', 'ellipse'):
        cx, cy = n('cx'), n('cy')
        rx, ry = (n('r'), n('r')) if tag == 'circle' else (n('rx'), n('ry'))
        arc = f'A {fmt(rx)} {fmt(ry)} 0 1 0'
        return f'M {fmt(cx - rx)} {fmt(cy)} {arc} {fmt(cx + rx)} {fmt(cy)} {arc} {fmt(cx - rx)} {fmt(cy)} Z'
    if tag == 'line':
        return f"M {fmt(a['x1'])} {fmt(a['y1'])} L {fmt(a['x2'])} {fmt(a['y2'])}"
    if tag in ('polyline', 'polygon'):
        p = [float(v) for v in re.findall(NUM, a['points'])]
        points = [f'{fmt(p[i])} {fmt(p[i + 1])}' for i in range(0, len(p), 2)]
        return 'M ' + ' L '.join(points) + (' Z' if tag == 'polygon' else '')
    if tag == 'rect':
        x, y, w, h = n('x'), n('y'), n('width'), n('height')
        rx = a.get('rx', a.get('ry'))
        ry = a.get('ry', rx)
        rx, ry = min(float(rx or 0), w / 2), min(float(ry or 0), h / 2)
        if rx == 0 or ry == 0:
            return f'M {fmt(x)} {fmt(y)} H {fmt(x + w)} V {fmt(y + h)} H {fmt(x)} Z'
        arc = f'A {fmt(rx)} {fmt(ry)} 0 0 1'
        return (f'M {fmt(x + rx)} {fmt(y)} H {fmt(x + w - rx)} {arc} {fmt(x + w)} {fmt(y + ry)} '
                f'V {fmt(y + h - ry)} {arc} {fmt(x + w - rx)} {fmt(y + h)} H {fmt(x + rx)} '
                f'{arc} {fmt(x)} {fmt(y + h - ry)} V {fmt(y + ry)} {arc} {fmt(x + rx)} {fmt(y)} Z')
    raise ValueError('unexpected element: ' + tag)


def main():
    package, names = sys.argv[1], sorted(set(sys.argv[2:]))
    version = re.search(r'"version":\s*"([^"]+)"', open(f'{package}/package.json').read()).group(1)
    print(f'# Lucide icons from lucide-static {version} (npm), made by lucide-icons.py beside this file.')
    print('# One icon a line: its name, a tab, its outline as path data on a 24 x 24 box.')
    for line in open(f'{package}/LICENSE').read().splitlines():
        print(('# ' + line).rstrip())
    for name in names:
        root = ET.parse(f'{package}/icons/{name}.svg').getroot()
        print(name + '\t' + ' '.join(element(c.tag.split('}')[-1], c.attrib) for c in root))


if __name__ == '__main__':
    main()
