9.9.9.9
http://127.0.0.1:8000/versions.xml
