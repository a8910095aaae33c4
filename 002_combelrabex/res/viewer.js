// Stand-in for viewer.js, the viewer's browser build (the formula viewer compiled to JavaScript), which is
// not rebuilt here. It defines only com.belrabex.js, where the script served by /viewer sets defaultBasePath
// and defaultServicePath; it renders nothing.
var com = (typeof window != "undefined" && window.com) || {};
com.belrabex = com.belrabex || {};
com.belrabex.js = com.belrabex.js || {};
