// Service worker of the file server's installable web app. PwaAssets replaces the marker below
// with the FS_PWA block (cache version, precache list, offline page URL, CDN origin).
/*__FS_PWA_CONFIG__*/
const CACHE = FS_PWA.cachePrefix + FS_PWA.version;

self.addEventListener('install', event => {
  event.waitUntil(caches.open(CACHE)
    .then(cache => cache.addAll(FS_PWA.precache))
    .then(() => self.skipWaiting()));
});

self.addEventListener('activate', event => {
  event.waitUntil(caches.keys()
    .then(keys => Promise.all(keys
      .filter(key => key.startsWith(FS_PWA.cachePrefix) && key !== CACHE)
      .map(key => caches.delete(key))))
    .then(() => self.clients.claim()));
});

self.addEventListener('fetch', event => {
  const request = event.request;
  if (request.method !== 'GET') return;
  const url = new URL(request.url);
  const sameOrigin = url.origin === self.location.origin;
  const fromCdn = FS_PWA.cdnOrigin && url.origin === FS_PWA.cdnOrigin;
  // API calls and file transfers always go to the network.
  if (sameOrigin && (url.pathname.startsWith('/api/') || url.pathname.startsWith('/s3'))) return;

  if (request.mode === 'navigate') {
    // Pages come from the network; without one the offline page is shown.
    event.respondWith(fetch(request).catch(() => caches.match(FS_PWA.offlineUrl)));
    return;
  }
  if (!sameOrigin && !fromCdn) return;
  // Precached shell assets: cache first, then the network.
  event.respondWith(caches.match(request).then(hit => hit || fetch(request)));
});
