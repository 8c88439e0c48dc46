// Stand-in for the parent writing app's reader server: the reader's script.
document.title = document.querySelector("h1").textContent;
