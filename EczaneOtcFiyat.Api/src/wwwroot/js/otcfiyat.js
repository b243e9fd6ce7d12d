/*
 * The page-side helpers the Blazor components call as otcFiyat.*: focus and scrolling for the home
 * page's search box and suggestion list, the clipboard, fitting the board's product-name chips,
 * the board's width watch (one per owner key, calling back GenisEkranDegisti when the board
 * crosses the threshold) and dragging a board slot by its header (calling back BoardDragOver
 * while the pointer moves over slots and BoardDrop when it is released).
 */
window.otcFiyat = (function () {
    const genislikIzleyicileri = new Map();
    let adlarIzleniyor = false;
    let surukleBitir = null;

    function focusBarkodInput() {
        const input = document.getElementById('barkod-input');
        if (!input) return false;
        input.focus();
        return document.activeElement === input;
    }

    function scrollCatalogActive(index) {
        const satir = document.querySelector('#catalog-suggest-list [data-catalog-index="' + index + '"]');
        if (satir) satir.scrollIntoView({ block: 'nearest' });
    }

    // Throws when the text could not be copied, so the caller shows no highlight.
    async function copyText(text) {
        if (navigator.clipboard && window.isSecureContext) {
            await navigator.clipboard.writeText(text);
            return;
        }
        const alan = document.createElement('textarea');
        alan.value = text;
        alan.style.position = 'fixed';
        alan.style.opacity = '0';
        document.body.appendChild(alan);
        alan.select();
        const ok = document.execCommand('copy');
        alan.remove();
        if (!ok) throw new Error('Kopyalanamadı');
    }

    // Shrinks each name chip's font, one pixel at a time down to 11px, until its text fits.
    function fitProductNameChips() {
        document.querySelectorAll('.product-board-ad').forEach(function (cip) {
            cip.style.fontSize = '';
            let boyut = parseFloat(getComputedStyle(cip).fontSize);
            while (cip.scrollWidth > cip.clientWidth && boyut > 11) {
                boyut -= 1;
                cip.style.fontSize = boyut + 'px';
            }
        });
    }

    function watchProductNameChips() {
        if (adlarIzleniyor) return;
        adlarIzleniyor = true;
        window.addEventListener('resize', function () { requestAnimationFrame(fitProductNameChips); });
    }

    // Reports on the first measure and then only when the board crosses the threshold.
    function watchBoardWidth(dotnetRef, esik, sahip) {
        unwatchBoardWidth(sahip);
        const hedef = document.querySelector('.product-board-embed') || document.documentElement;
        let son = null;
        const izleyici = new ResizeObserver(function () {
            const genis = hedef.getBoundingClientRect().width >= esik;
            if (genis === son) return;
            son = genis;
            dotnetRef.invokeMethodAsync('GenisEkranDegisti', genis).catch(function () { });
        });
        izleyici.observe(hedef);
        genislikIzleyicileri.set(sahip, izleyici);
    }

    function unwatchBoardWidth(sahip) {
        const izleyici = genislikIzleyicileri.get(sahip);
        if (!izleyici) return;
        izleyici.disconnect();
        genislikIzleyicileri.delete(sahip);
    }

    // A drag starts only from the slot header's free area, not from a button inside it.
    function isBoardDragSource(x, y) {
        const el = document.elementFromPoint(x, y);
        return !!el && !!el.closest('.product-board-handle') && !el.closest('button, a, input, select, textarea');
    }

    function slotAt(x, y) {
        const el = document.elementFromPoint(x, y);
        const slot = el && el.closest('[data-board-id]');
        return slot ? slot.getAttribute('data-board-id') : null;
    }

    function startBoardDrag(dotnetRef) {
        stopBoardDrag();
        let uzerinde;
        const birak = function (id) {
            stopBoardDrag();
            dotnetRef.invokeMethodAsync('BoardDrop', id).catch(function () { });
        };
        // The button may have been released before this call arrived; the first move then
        // ends the drag with no target.
        const hareket = function (e) {
            if ((e.buttons & 1) === 0) { birak(null); return; }
            const id = slotAt(e.clientX, e.clientY);
            if (id === uzerinde) return;
            uzerinde = id;
            dotnetRef.invokeMethodAsync('BoardDragOver', id).catch(function () { });
        };
        const yukari = function (e) { birak(slotAt(e.clientX, e.clientY)); };
        const iptal = function () { birak(null); };
        document.addEventListener('pointermove', hareket);
        document.addEventListener('pointerup', yukari);
        document.addEventListener('pointercancel', iptal);
        surukleBitir = function () {
            document.removeEventListener('pointermove', hareket);
            document.removeEventListener('pointerup', yukari);
            document.removeEventListener('pointercancel', iptal);
        };
    }

    function stopBoardDrag() {
        if (!surukleBitir) return;
        const bitir = surukleBitir;
        surukleBitir = null;
        bitir();
    }

    return {
        focusBarkodInput: focusBarkodInput,
        scrollCatalogActive: scrollCatalogActive,
        copyText: copyText,
        fitProductNameChips: fitProductNameChips,
        watchProductNameChips: watchProductNameChips,
        watchBoardWidth: watchBoardWidth,
        unwatchBoardWidth: unwatchBoardWidth,
        isBoardDragSource: isBoardDragSource,
        startBoardDrag: startBoardDrag,
        stopBoardDrag: stopBoardDrag
    };
})();
