// Added to each account's page by MainWindow: reports the open chat, asks the window to translate
// the chat's messages and outgoing drafts, and shows or sends what comes back.
(() => {
    if (window.top !== window || !window.chrome?.webview || window.__zalsaTecTranslation) return;
    window.__zalsaTecTranslation = true;

    const first = (root, selectors) => {
        for (const selector of selectors) {
            const found = root.querySelector(selector);
            if (found) return found;
        }
        return null;
    };
    const hash = text => [...text].reduce((value, character) => (value * 31 + character.codePointAt(0)) | 0, 7).toString(36);

    const platforms = {
        telegram: {
            chatId: () => location.hash.length > 1 ? decodeURIComponent(location.hash.slice(1)) : null,
            messages: () => document.querySelectorAll('.bubble[data-mid], .message-list-item'),
            key: element => element.dataset.mid || element.dataset.messageId || element.id,
            textElement: element => first(element, ['.translatable-message', '.text-content', '.message']),
            incoming: element => element.classList.contains('is-in') || (element.classList.contains('message-list-item') && !element.classList.contains('own')),
            sender: element => first(element, ['.name .peer-title', '.sender-title', '.message-title-name'])?.textContent,
            compose: () => first(document, ['.input-message-input[contenteditable="true"]', '#editable-message-text']),
            sendButton: () => first(document, ['button.btn-send', 'button.send'])
        },
        whatsapp: {
            chatId: () => first(document, ['#main header span[dir="auto"][title]', '#main header span[dir="auto"]'])?.textContent || null,
            messages: () => document.querySelectorAll('#main [data-id]'),
            key: element => element.dataset.id,
            textElement: element => element.querySelector('.copyable-text span.selectable-text'),
            incoming: element => element.dataset.id.startsWith('false_') || !!element.querySelector('.message-in'),
            // "[10:30, 13/12/2026] Name: " holds the sender of a group message.
            sender: element => /\]\s*(.*?):\s*$/.exec(element.querySelector('[data-pre-plain-text]')?.dataset.prePlainText || '')?.[1],
            compose: () => document.querySelector('#main footer div[contenteditable="true"]'),
            sendButton: () => first(document, ['#main footer button[aria-label="Send"]', '#main footer span[data-icon="send"]', '#main footer span[data-icon="wds-ic-send-filled"]'])?.closest('button')
        },
        messenger: {
            chatId: () => /\/t\/([^/]+)/.exec(location.pathname)?.[1] || null,
            messages: () => document.querySelectorAll('[role="main"] [role="row"]'),
            // Messenger's rows carry no id: the text and its count among equal texts stand in.
            key: (element, text, counts) => {
                const count = (counts.get(text) || 0) + 1;
                counts.set(text, count);
                return 'h' + hash(text) + '#' + count;
            },
            textElement: element => element.querySelector('div[dir="auto"]'),
            // Received bubbles sit on the left half of the conversation.
            incoming: element => {
                const bubble = element.querySelector('div[dir="auto"]').getBoundingClientRect();
                const main = document.querySelector('[role="main"]').getBoundingClientRect();
                return bubble.left + bubble.width / 2 < main.left + main.width / 2;
            },
            sender: () => '',
            compose: () => document.querySelector('[role="main"] div[role="textbox"][contenteditable="true"]'),
            sendButton: () => null
        }
    };
    const page = location.hostname.endsWith('telegram.org') ? platforms.telegram
        : location.hostname.endsWith('whatsapp.com') ? platforms.whatsapp
        : location.hostname.endsWith('messenger.com') ? platforms.messenger : null;
    if (!page) return;

    const state = { chat: undefined, config: null, known: new Set(), seen: new Set(), busy: new Set(), done: new Map(), pending: new Map(), draft: false, bypass: false, next: 0 };
    const post = message => window.chrome.webview.postMessage(message);

    const textOf = element => {
        const copy = element.cloneNode(true);
        copy.querySelectorAll('.time, .MessageMeta, .zt-translation').forEach(meta => meta.remove());
        // A detached copy has no layout, so its innerText keeps no line break of a <br>.
        copy.querySelectorAll('br').forEach(lineBreak => lineBreak.replaceWith('\n'));
        return copy.innerText.trim();
    };

    const show = (textElement, translation) => {
        let box = textElement.nextElementSibling;
        if (!box?.classList.contains('zt-translation')) {
            box = document.createElement('div');
            box.className = 'zt-translation';
            box.style.cssText = 'margin-top:4px;padding-top:4px;border-top:1px dashed currentColor;opacity:.8;white-space:pre-wrap;font-size:.92em';
            textElement.after(box);
        }
        box.textContent = translation;
    };

    const request = (message, job) => {
        const requestId = 'r' + (++state.next);
        state.pending.set(requestId, job);
        post({ type: 'translate', requestId, ...message });
    };

    const scan = () => {
        const chat = page.chatId();
        if (chat !== state.chat) {
            state.chat = chat;
            state.config = null;
            state.known.clear();
            state.seen.clear();
            post({ type: 'chat', chatId: chat });
            return;
        }
        if (!chat || state.config?.chatId !== chat) return;
        const counts = new Map();
        const entries = [];
        for (const element of page.messages()) {
            const textElement = page.textElement(element);
            const text = textElement && textOf(textElement);
            const key = text && page.key(element, text, counts);
            if (key) entries.push({ element, textElement, text, key, id: chat + '\u0000' + key });
        }
        // The last message the previous scan saw; one re-keyed or removed since does not hide it.
        const lastIndex = entries.findLastIndex(entry => state.known.has(entry.key));
        entries.forEach((entry, index) => {
            if (state.done.has(entry.id)) {
                if (!entry.textElement.nextElementSibling?.classList.contains('zt-translation')) show(entry.textElement, state.done.get(entry.id));
                return;
            }
            if (state.seen.has(entry.id) || state.busy.has(entry.id)) return;
            state.seen.add(entry.id);
            // What is there when the chat opens, or loads above it later, is history; what arrives
            // below the last message the previous scan saw is new, and only received ones are translated.
            const arrived = lastIndex >= 0 && index > lastIndex;
            const kind = !arrived ? 'history' : page.incoming(entry.element) ? 'incoming' : null;
            if (!kind || !state.config[kind]) return;
            state.busy.add(entry.id);
            request({ kind, chatId: chat, messageKey: entry.key, text: entry.text, sender: page.sender(entry.element) || '' },
                { kind, id: entry.id, textElement: entry.textElement });
        });
        state.known = new Set(entries.map(entry => entry.key));
    };

    const setText = (box, text) => {
        box.focus();
        document.execCommand('selectAll', false);
        if (text) document.execCommand('insertText', false, text);
        else document.execCommand('delete', false);
    };

    const send = box => {
        state.bypass = true;
        try {
            const enter = new KeyboardEvent('keydown', { key: 'Enter', code: 'Enter', bubbles: true, cancelable: true });
            Object.defineProperty(enter, 'keyCode', { get: () => 13 });
            Object.defineProperty(enter, 'which', { get: () => 13 });
            box.dispatchEvent(enter);
        } finally {
            state.bypass = false;
        }
        // A page that ignores the synthetic Enter still has the text: its send button sends it.
        setTimeout(() => { if (box.isConnected && box.innerText.trim()) page.sendButton()?.click(); }, 300);
    };

    document.addEventListener('keydown', event => {
        if (state.bypass || event.key !== 'Enter' || event.shiftKey || event.isComposing) return;
        const box = page.compose();
        const config = state.config;
        if (!box || !box.contains(event.target) || config?.chatId !== state.chat || !(config.outgoing || config.blockChinese)) return;
        event.preventDefault();
        event.stopImmediatePropagation();
        const text = box.innerText.trim();
        if (state.draft || !text) return;
        state.draft = true;
        request({ kind: 'outgoing', chatId: state.chat, text }, { kind: 'outgoing', chatId: state.chat, text });
    }, true);

    window.chrome.webview.addEventListener('message', ({ data }) => {
        if (data?.type === 'config') {
            state.config = data;
            // Kinds switched on since the last config are asked for again.
            state.seen.clear();
            scan();
            return;
        }
        const job = data?.type === 'result' && state.pending.get(data.requestId);
        if (!job) return;
        state.pending.delete(data.requestId);
        if (job.kind === 'outgoing') {
            state.draft = false;
            const box = page.compose();
            // The draft stays in the box while it is translated: the translation replaces it only
            // while the page still shows the draft's chat and the box still holds the draft.
            if (typeof data.text !== 'string' || !box || page.chatId() !== job.chatId || box.innerText.trim() !== job.text) return;
            setText(box, data.text);
            send(box);
            return;
        }
        state.busy.delete(job.id);
        if (typeof data.text !== 'string') return;
        state.done.set(job.id, data.text);
        if (job.textElement.isConnected) show(job.textElement, data.text);
    });

    const start = () => {
        let timer = 0;
        // The first change after a scan schedules the next one, so a page that keeps changing is still scanned.
        new MutationObserver(() => {
            if (!timer) timer = setTimeout(() => { timer = 0; scan(); }, 400);
        }).observe(document.body, { childList: true, subtree: true, characterData: true });
        scan();
    };
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start);
    else start();
})();
