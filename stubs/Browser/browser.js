// Stand-in for the page globals of the web browser that hosts a Blazor app: window, localStorage and
// sessionStorage (Storage API), document (cookie, head/body elements, querySelector, createElement),
// navigator (onLine, clipboard) and window/document events. BrowserJSRuntime runs this in Jint once, passing
// `host` (the cookie store and the .NET side of DotNetObjectReference); all state lives in memory.
(function (host) {
    'use strict';
    const g = globalThis;
    g.window = g;
    g.self = g;
    g.console = { log: (...a) => host.log(a.join(' ')) };
    g.console.info = g.console.warn = g.console.error = g.console.debug = g.console.log;

    // Storage API: string keys and values; Object.keys(storage) lists the stored keys, as in browsers.
    function createStorage() {
        const data = new Map();
        const api = {
            getItem: k => data.has(String(k)) ? data.get(String(k)) : null,
            setItem: (k, v) => { data.set(String(k), String(v)); },
            removeItem: k => { data.delete(String(k)); },
            clear: () => { data.clear(); },
            key: i => Array.from(data.keys())[i] ?? null,
            get length() { return data.size; }
        };
        return new Proxy(api, {
            get: (t, p) => p in t ? t[p] : (data.has(p) ? data.get(p) : undefined),
            set: (t, p, v) => { data.set(String(p), String(v)); return true; },
            deleteProperty: (t, p) => { data.delete(String(p)); return true; },
            has: (t, p) => p in t || data.has(p),
            ownKeys: () => Array.from(data.keys()),
            getOwnPropertyDescriptor: (t, p) => data.has(p)
                ? { value: data.get(p), writable: true, enumerable: true, configurable: true } : undefined
        });
    }
    g.localStorage = createStorage();
    g.sessionStorage = createStorage();

    // EventTarget: addEventListener / removeEventListener / dispatchEvent.
    class Event {
        constructor(type) { this.type = String(type); this.target = null; this.defaultPrevented = false; }
        preventDefault() { this.defaultPrevented = true; }
    }
    g.Event = Event;
    function makeEventTarget(obj) {
        const listeners = new Map();
        obj.addEventListener = (type, fn) => {
            const list = listeners.get(type) || [];
            if (fn && !list.includes(fn)) list.push(fn);
            listeners.set(type, list);
        };
        obj.removeEventListener = (type, fn) => {
            const list = listeners.get(type) || [];
            if (list.includes(fn)) list.splice(list.indexOf(fn), 1);
        };
        obj.dispatchEvent = ev => {
            ev.target = obj;
            for (const fn of (listeners.get(ev.type) || []).slice()) {
                try { typeof fn === 'function' ? fn.call(obj, ev) : fn.handleEvent(ev); }
                catch (e) { g.console.error('Uncaught ' + (e && e.stack || e)); }
            }
            return !ev.defaultPrevented;
        };
    }
    makeEventTarget(g);

    // Elements and simple compound selectors: tag, #id, .class, [attr], [attr="value"].
    const selectorPart = /^(?:([a-zA-Z][\w-]*|\*)|#([\w-]+)|\.([\w-]+)|\[\s*([\w-]+)\s*(?:=\s*(?:"([^"]*)"|'([^']*)'|([\w-]+))\s*)?\])/;
    function compileSelector(selector) {
        const tests = [];
        let rest = String(selector).trim();
        while (rest.length) {
            const m = selectorPart.exec(rest);
            if (!m) throw new SyntaxError(`'${selector}' is not a valid selector.`);
            const [, tag, id, cls, attr] = m, value = m[5] ?? m[6] ?? m[7];
            if (tag) tests.push(e => tag === '*' || e.tagName === tag.toUpperCase());
            else if (id) tests.push(e => e.getAttribute('id') === id);
            else if (cls) tests.push(e => (e.getAttribute('class') || '').split(/\s+/).includes(cls));
            else tests.push(e => value === undefined ? e.hasAttribute(attr) : e.getAttribute(attr) === value);
            rest = rest.slice(m[0].length);
        }
        return e => tests.every(t => t(e));
    }
    class Element {
        constructor(tagName) {
            this.tagName = String(tagName).toUpperCase();
            this.children = [];
            this.parentNode = null;
            this.attributes = new Map();
        }
        getAttribute(n) { n = String(n).toLowerCase(); return this.attributes.has(n) ? this.attributes.get(n) : null; }
        setAttribute(n, v) { this.attributes.set(String(n).toLowerCase(), String(v)); }
        removeAttribute(n) { this.attributes.delete(String(n).toLowerCase()); }
        hasAttribute(n) { return this.attributes.has(String(n).toLowerCase()); }
        appendChild(child) {
            if (child.parentNode) child.parentNode.removeChild(child);
            child.parentNode = this;
            this.children.push(child);
            return child;
        }
        removeChild(child) {
            const i = this.children.indexOf(child);
            if (i < 0) throw new Error('The node to be removed is not a child of this node.');
            this.children.splice(i, 1);
            child.parentNode = null;
            return child;
        }
        remove() { if (this.parentNode) this.parentNode.removeChild(this); }
        querySelectorAll(selector) {
            const matches = compileSelector(selector), found = [];
            const walk = e => { for (const c of e.children) { if (matches(c)) found.push(c); walk(c); } };
            walk(this);
            return found;
        }
        querySelector(selector) { return this.querySelectorAll(selector)[0] ?? null; }
        toJSON() { return { tagName: this.tagName }; }
    }
    // Reflected attributes.
    for (const [prop, attr] of [['id', 'id'], ['name', 'name'], ['content', 'content'], ['className', 'class']]) {
        Object.defineProperty(Element.prototype, prop, {
            get() { return this.getAttribute(attr) ?? ''; },
            set(v) { this.setAttribute(attr, v); }
        });
    }
    const html = new Element('html'), head = new Element('head'), body = new Element('body');
    html.appendChild(head);
    html.appendChild(body);
    const document = {
        children: [html],
        documentElement: html,
        head,
        body,
        createElement: tag => new Element(tag),
        querySelectorAll: Element.prototype.querySelectorAll,
        querySelector: Element.prototype.querySelector,
        getElementById: id => html.querySelector('#' + id)
    };
    Object.defineProperty(document, 'cookie', {
        get: () => host.getCookies(),
        set: v => { host.setCookie(String(v)); },
        enumerable: true
    });
    makeEventTarget(document);
    g.document = document;

    // navigator: onLine and an in-memory clipboard.
    let clipboardText = '';
    g.navigator = {
        userAgent: 'BrinoRex.Stubs.Browser (Jint)',
        onLine: true,
        clipboard: {
            writeText: text => { clipboardText = String(text); return Promise.resolve(); },
            readText: () => Promise.resolve(clipboardText)
        }
    };

    // DotNetObjectReference as JS sees it: serialized as { __dotNetObject: id }.
    class DotNetObject {
        constructor(id) { this.__dotNetObject = id; }
        invokeMethodAsync(method, ...args) {
            return new Promise((resolve, reject) => host.invokeDotNet(this.__dotNetObject, String(method), JSON.stringify(args),
                json => resolve(json == null ? null : JSON.parse(json, revive)),
                message => reject(new Error(message))));
        }
    }
    const revive = (k, v) => v && typeof v === 'object' && typeof v.__dotNetObject === 'number' ? new DotNetObject(v.__dotNetObject) : v;
    const describe = e => e instanceof Error ? `${e.message}\n${e.stack}` : String(e);

    return {
        // Blazor's JS side of IJSRuntime.InvokeAsync: find the identifier from window, call it with
        // JSON-parsed arguments, await its result and hand back the result as JSON.
        invoke(identifier, argsJson, done, fail) {
            try {
                const args = JSON.parse(argsJson, revive);
                let owner = g, fn = g;
                for (const part of String(identifier).split('.')) {
                    owner = fn;
                    fn = owner == null ? undefined : owner[part];
                    if (fn === undefined) throw new Error(`Could not find '${identifier}' ('${part}' was undefined).`);
                }
                if (typeof fn !== 'function') throw new Error(`The value '${identifier}' is not a function.`);
                Promise.resolve(fn.apply(owner, args)).then(
                    r => done(r === undefined ? null : JSON.stringify(r)),
                    e => fail(describe(e)));
            } catch (e) {
                fail(describe(e));
            }
        },
        setOnline(online) {
            g.navigator.onLine = online;
            g.dispatchEvent(new Event(online ? 'online' : 'offline'));
        }
    };
})
